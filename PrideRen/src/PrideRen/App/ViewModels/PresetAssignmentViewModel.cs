/*
 * Holds one monitor's part of a preset as editable choices: input source, continuous feature
 * values, display scale, resolution and refresh rate. Each choice list starts with a
 * monitor-default entry whose value is null. A saved value the monitor no longer reports is
 * appended to its list so it stays selectable. The constructor and ApplySnapshot build the lists
 * from monitor state, and the Capture methods copy live values into the selections. Refresh-rate
 * choices depend on the effective resolution, so SetAvailableModes rebuilds them after the
 * resolution choices or selection change, and only once the state fields it reads are assigned.
 */
using System.Collections.ObjectModel;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using Strings = PrideRen.App.Localization.StringCatalog;

namespace PrideRen.App.ViewModels;

public sealed class PresetAssignmentViewModel : ObservableObject
{
    private readonly string _monitorId;
    private readonly ObservableCollection<InputChoice> _choices;
    private readonly ObservableCollection<PresetFeatureViewModel> _features = [];
    private readonly ObservableCollection<PresetScaleChoice> _scaleChoices = [];
    private readonly ObservableCollection<PresetRefreshRateChoice> _refreshRateChoices = [];
    private readonly ObservableCollection<PresetResolutionChoice> _resolutionChoices = [];
    private InputChoice _selected;
    private PresetScaleChoice _selectedScale;
    private PresetRefreshRateChoice _selectedRefreshRate;
    private PresetResolutionChoice _selectedResolution;
    /// <summary>
    /// Latest monitor state. These four fields feed the Current* properties, CaptureCurrentState
    /// and SetAvailableModes; ApplySnapshot replaces them.
    /// </summary>
    private DisplayScaleState _displayScale;
    private RefreshRateState _refreshRates;
    private ResolutionState _resolution;
    private DisplayModeState _displayModes;
    private byte? _currentInput;
    /// <summary>
    /// False when the reported input was only inferred. TryGetReliableCurrentInput and
    /// CaptureCurrentState then ignore _currentInput.
    /// </summary>
    private bool _currentInputIsConfirmed;
    private string _name;
    private bool _isPrimary;
    private bool _supportsDisplayScale;
    private bool _supportsRefreshRate;
    private bool _supportsResolution;
    private bool _isCurrentPrimary;

    public string MonitorId => _monitorId;
    public string MonitorName { get => _name; private set => Set(ref _name, value); }
    public ObservableCollection<InputChoice> Choices => _choices;
    public ObservableCollection<PresetFeatureViewModel> Features => _features;
    public ObservableCollection<PresetScaleChoice> ScaleChoices => _scaleChoices;
    public ObservableCollection<PresetRefreshRateChoice> RefreshRateChoices => _refreshRateChoices;
    public ObservableCollection<PresetResolutionChoice> ResolutionChoices => _resolutionChoices;

    public InputChoice Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public PresetScaleChoice SelectedScale
    {
        get => _selectedScale;
        set => Set(ref _selectedScale, value);
    }

    public PresetRefreshRateChoice SelectedRefreshRate
    {
        get => _selectedRefreshRate;
        set => Set(ref _selectedRefreshRate, value);
    }

    public PresetResolutionChoice SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            // Set returns false when the value is unchanged, and then the refresh-rate list is
            // left alone.
            if (!Set(ref _selectedResolution, value))
                return;
            // preserveSelection is false, so the previous rate survives only if the new resolution
            // offers it. For example, 144 Hz chosen at 2560 × 1440, then a switch to 1920 × 1080
            // offering only 60 Hz, selects the monitor-default entry.
            SetAvailableModes(_selectedRefreshRate?.Hertz, preserveSelection: false);
        }
    }

    /// <summary>
    /// These setters assign the field without change notification. ApplySnapshot raises the
    /// notifications itself after updating the fields.
    /// </summary>
    public bool SupportsDisplayScale { get => _supportsDisplayScale; private set => _supportsDisplayScale = value; }
    public bool SupportsRefreshRate { get => _supportsRefreshRate; private set => _supportsRefreshRate = value; }
    public bool SupportsResolution { get => _supportsResolution; private set => _supportsResolution = value; }
    public bool IsCurrentPrimary { get => _isCurrentPrimary; private set => _isCurrentPrimary = value; }
    public uint? CurrentScale => _displayScale?.CurrentPercentage;
    public ScreenResolution CurrentResolution => _resolution?.Current;
    /// <summary>
    /// Display-mode data takes precedence. The refresh-rate state is used only when no display-mode
    /// state exists.
    /// </summary>
    public double? CurrentRefreshRate => _displayModes?.Current.RefreshRateHertz ?? _refreshRates?.CurrentHertz;
    public bool IsPrimary
    {
        get => _isPrimary;
        set => Set(ref _isPrimary, value);
    }

    public PresetAssignmentViewModel(
        string monitorId,
        string name,
        IEnumerable<InputChoice> choices,
        byte? selected,
        IEnumerable<MonitorFeature> features,
        IReadOnlyDictionary<byte, uint> selectedFeatures,
        DisplayScaleState displayScale,
        uint? selectedScale,
        RefreshRateState refreshRates,
        double? selectedRefreshRate,
        ResolutionState resolution,
        ScreenResolution selectedResolution,
        DisplayModeState displayModes = null,
        byte? currentInput = null,
        bool currentInputIsConfirmed = false,
        bool isCurrentPrimary = false)
    {
        _monitorId = monitorId;
        _name = name;
        // The null-coded default entry is always first. Later code falls back to index 0 as the
        // monitor-default choice.
        var list = new List<InputChoice>
        {
            new(null, Strings.MonitorDefault)
        };
        list.AddRange(choices);
        _choices = new ObservableCollection<InputChoice>(list);

        // A saved input code absent from the monitor's list gets its own entry. For example, saved
        // code 0x11 with no matching choice adds an entry labelled through PresetMissingChoice, so
        // the saved value stays selectable.
        if (selected is { } missingSelected &&
            _choices.All(choice => choice.Code != missingSelected))
        {
            _choices.Add(new(missingSelected, Strings.Format(Strings.PresetMissingChoice, missingSelected)));
        }

        _selected = _choices.FirstOrDefault(choice => choice.Code == selected) ?? list[0];

        foreach (var feature in features)
        {
            // Only continuous features that currently report a percentage become editable entries.
            if (feature.Kind != FeatureKind.Continuous || feature.Percentage is not { } currentValue)
                continue;

            uint selectedValue = 0;
            // The null-conditional call yields null when selectedFeatures is null, and the
            // comparison with true then gives false. For example, a saved value of 70 and a
            // current value of 50 give value 70 with the flag true; with no saved value, the item
            // gets 50 with the flag false.
            var hasSelected = selectedFeatures?.TryGetValue(feature.Code, out selectedValue) == true;
            var resolvedSelected = hasSelected ? selectedValue : currentValue;
            _features.Add(new PresetFeatureViewModel(
                feature.Code,
                feature.Name,
                feature.Kind,
                hasSelected,
                resolvedSelected,
                currentValue));
        }

        uint? unavailableScale = null;
        var inheritedScale = new PresetScaleChoice(unavailableScale, Strings.MonitorDefault);
        _scaleChoices.Add(inheritedScale);
        foreach (var percentage in displayScale?.AvailablePercentages ?? [])
            _scaleChoices.Add(new(percentage, $"{percentage}%"));
        // As with inputs, a saved percentage the monitor does not list, such as 175 when only 100
        // and 125 are offered, is appended as "175%".
        if (selectedScale is { } missingScale && _scaleChoices.All(choice => choice.Percentage != missingScale))
            _scaleChoices.Add(new(missingScale, $"{missingScale}%"));
        _selectedScale = _scaleChoices.FirstOrDefault(choice => choice.Percentage == selectedScale) ?? inheritedScale;
        // When displayScale is null, the lifted comparison null > 0 is false, so the feature is
        // reported as unsupported.
        _supportsDisplayScale = displayScale?.AvailablePercentages.Count > 0;

        var inheritedResolution = new PresetResolutionChoice(null, null, Strings.MonitorDefault);
        _resolutionChoices.Add(inheritedResolution);
        foreach (var mode in resolution?.AvailableResolutions ?? [])
            _resolutionChoices.Add(new(mode.Width, mode.Height, $"{mode.Width} × {mode.Height}"));
        // A resolution choice matches only when both width and height are equal. Otherwise the
        // saved resolution is appended.
        if (selectedResolution is not null &&
            _resolutionChoices.All(choice => choice.Width != selectedResolution.Width ||
                                             choice.Height != selectedResolution.Height))
        {
            _resolutionChoices.Add(new(
                selectedResolution.Width,
                selectedResolution.Height,
                $"{selectedResolution.Width} × {selectedResolution.Height}"));
        }
        _selectedResolution = _resolutionChoices.FirstOrDefault(choice => choice.Width == selectedResolution?.Width &&
                                                                          choice.Height == selectedResolution?.Height) ??
                              inheritedResolution;
        _supportsResolution = resolution?.AvailableResolutions.Count > 0;

        // These fields must be set before SetAvailableModes. That method reads them, together with
        // _selectedResolution, to build the refresh-rate list.
        _displayScale = displayScale;
        _refreshRates = refreshRates;
        _resolution = resolution;
        _displayModes = displayModes;
        _currentInput = currentInput;
        _currentInputIsConfirmed = currentInputIsConfirmed;
        _isCurrentPrimary = isCurrentPrimary;
        _supportsRefreshRate = displayModes?.AvailableModes.Count > 0 ||
                               refreshRates?.AvailableHertz.Count > 0;
        // preserveSelection is true, so a saved refresh rate the target resolution does not offer
        // is still appended and selected.
        SetAvailableModes(selectedRefreshRate, preserveSelection: true);
    }

    internal void ApplySnapshot(
        MonitorEditorViewModel monitor,
        IReadOnlyList<MonitorFeature> features,
        IReadOnlyDictionary<byte, uint> selectedValues)
    {
        // The current selections are read first, because the lists below are cleared and rebuilt.
        // The selections are then matched against the new lists by value. The input name is kept
        // so a vanished input keeps its earlier label.
        var selectedInput = _selected?.Code;
        var selectedInputName = _selected?.Name;
        var selectedScale = _selectedScale?.Percentage;
        var selectedRefresh = _selectedRefreshRate?.Hertz;
        ScreenResolution selectedResolution = _selectedResolution?.Width is { } selectedWidth &&
                                              _selectedResolution.Height is { } selectedHeight
            ? new(selectedWidth, selectedHeight)
            : null;

        // MonitorName goes through Set and raises its own notification. The fields after it are
        // assigned directly and are announced by the Raise calls at the end.
        MonitorName = monitor.DisplayName;
        _currentInput = monitor.Snapshot.CurrentInput;
        _currentInputIsConfirmed = !monitor.Snapshot.CurrentInputIsInferred;
        _displayScale = monitor.Snapshot.DisplayScale;
        _refreshRates = monitor.Snapshot.RefreshRates;
        _resolution = monitor.Snapshot.Resolution;
        _displayModes = monitor.Snapshot.DisplayModes;
        IsCurrentPrimary = monitor.Snapshot.IsPrimary;

        _choices.Clear();
        _choices.Add(new(null, Strings.MonitorDefault));
        foreach (var input in monitor.Inputs)
            _choices.Add(new(input.Code, input.Name));
        if (selectedInput is { } missingInput && _choices.All(choice => choice.Code != missingInput))
            _choices.Add(new(missingInput, selectedInputName ?? Strings.Format(Strings.PresetMissingChoice, missingInput)));
        _selected = _choices.FirstOrDefault(choice => choice.Code == selectedInput) ?? _choices[0];

        // Feature items are reconciled in place rather than recreated, unlike the other lists.
        ReconcileFeatures(features, selectedValues);

        uint? inheritedScale = null;
        _scaleChoices.Clear();
        _scaleChoices.Add(new(inheritedScale, Strings.MonitorDefault));
        foreach (var percentage in _displayScale?.AvailablePercentages ?? [])
            _scaleChoices.Add(new(percentage, $"{percentage}%"));
        if (selectedScale is { } missingScale && _scaleChoices.All(choice => choice.Percentage != missingScale))
            _scaleChoices.Add(new(missingScale, $"{missingScale}%"));
        _selectedScale = _scaleChoices.FirstOrDefault(choice => choice.Percentage == selectedScale) ??
                         _scaleChoices[0];
        _supportsDisplayScale = _displayScale?.AvailablePercentages.Count > 0;

        _resolutionChoices.Clear();
        _resolutionChoices.Add(new(null, null, Strings.MonitorDefault));
        foreach (var mode in _resolution?.AvailableResolutions ?? [])
            _resolutionChoices.Add(new(mode.Width, mode.Height, $"{mode.Width} × {mode.Height}"));
        if (selectedResolution is not null &&
            _resolutionChoices.All(choice => choice.Width != selectedResolution.Width ||
                                             choice.Height != selectedResolution.Height))
        {
            _resolutionChoices.Add(new(
                selectedResolution.Width,
                selectedResolution.Height,
                $"{selectedResolution.Width} × {selectedResolution.Height}"));
        }
        _selectedResolution = _resolutionChoices.FirstOrDefault(choice => choice.Width == selectedResolution?.Width &&
                                                                          choice.Height == selectedResolution?.Height) ??
                              _resolutionChoices[0];
        _supportsResolution = _resolution?.AvailableResolutions.Count > 0;

        // Supported when either source offers at least one rate. Null sources count as offering
        // none.
        _supportsRefreshRate = _displayModes?.AvailableModes.Count > 0 ||
                               _refreshRates?.AvailableHertz.Count > 0;
        // Runs after the resolution list and selection are rebuilt, because it derives the target
        // resolution from _selectedResolution.
        SetAvailableModes(selectedRefresh, preserveSelection: true);

        Raise(nameof(Selected));
        Raise(nameof(SelectedScale));
        Raise(nameof(SelectedResolution));
        Raise(nameof(SelectedRefreshRate));
        Raise(nameof(SupportsDisplayScale));
        Raise(nameof(SupportsRefreshRate));
        Raise(nameof(SupportsResolution));
        Raise(nameof(CurrentScale));
        Raise(nameof(CurrentResolution));
        Raise(nameof(CurrentRefreshRate));
        Raise(nameof(IsCurrentPrimary));
    }

    /// <summary>
    /// Makes _features match the order of the continuous features in currentFeatures. Items for
    /// codes that disappeared are removed, and new codes get new items.
    /// </summary>
    private void ReconcileFeatures(
        IReadOnlyList<MonitorFeature> currentFeatures,
        IReadOnlyDictionary<byte, uint> selectedValues)
    {
        var continuous = currentFeatures
            .Where(feature => feature.Kind == FeatureKind.Continuous && feature.Percentage.HasValue)
            .ToArray();
        var codes = continuous.Select(feature => feature.Code).ToHashSet();
        // Removal walks backwards so that RemoveAt does not shift indexes that have not been
        // checked yet.
        for (var index = _features.Count - 1; index >= 0; index--)
        {
            if (!codes.Contains(_features[index].Code))
                _features.RemoveAt(index);
        }

        // After step i, position i holds the item for continuous[i]. Each existing item is moved
        // there and each new one is inserted there, so the order follows currentFeatures.
        for (var index = 0; index < continuous.Length; index++)
        {
            var feature = continuous[index];
            var existing = _features.FirstOrDefault(item => item.Code == feature.Code);
            if (existing is null)
            {
                // New items start from the saved value when one exists, and otherwise from the
                // current percentage, as in the constructor.
                var hasSelected = selectedValues.TryGetValue(feature.Code, out var value);
                existing = new PresetFeatureViewModel(
                    feature.Code,
                    feature.Name,
                    feature.Kind,
                    hasSelected,
                    hasSelected ? value : feature.Percentage.Value,
                    feature.Percentage.Value);
                _features.Insert(index, existing);
                continue;
            }

            // An existing item object stays in the collection. It is only updated from the new
            // feature data and moved if needed.
            existing.ApplyMonitorFeature(feature);
            var currentIndex = _features.IndexOf(existing);
            if (currentIndex != index)
                _features.Move(currentIndex, index);
        }
    }

    /// <summary>
    /// Succeeds only for a confirmed input, so an inferred one is never reported as reliable. input
    /// is 0 on failure.
    /// </summary>
    public bool TryGetReliableCurrentInput(out byte input)
    {
        if (_currentInputIsConfirmed && _currentInput is { } current)
        {
            input = current;
            return true;
        }

        input = 0;
        return false;
    }

    /// <summary>
    /// Succeeds for any code present among the continuous features and returns the value read from
    /// the monitor, not the preset value.
    /// </summary>
    public bool TryGetReliableCurrentFeature(byte code, out uint value)
    {
        var feature = _features.FirstOrDefault(item => item.Code == code);
        if (feature is not null)
        {
            value = feature.CurrentValue;
            return true;
        }

        value = 0;
        return false;
    }

    public void ApplyCapturedInput(byte input)
    {
        // An existing choice is reused. Otherwise a new entry labelled through PresetCapturedInput
        // is appended before it is selected.
        var choice = _choices.FirstOrDefault(item => item.Code == input);
        choice ??= new InputChoice(input, Strings.Format(Strings.PresetCapturedInput, input));
        if (!_choices.Contains(choice))
            _choices.Add(choice);
        Selected = choice;
    }

    public void ApplyCapturedFeature(byte code, uint value)
    {
        // Codes with no continuous feature item are ignored.
        var feature = _features.FirstOrDefault(item => item.Code == code);
        if (feature is null)
            return;
        // The captured value is written and the feature is switched on for the preset.
        feature.Value = value;
        feature.IsEnabled = true;
    }

    public void ApplyCapturedScale(uint percentage)
    {
        var choice = _scaleChoices.FirstOrDefault(item => item.Percentage == percentage);
        choice ??= new(percentage, $"{percentage}%");
        if (!_scaleChoices.Contains(choice))
            _scaleChoices.Add(choice);
        SelectedScale = choice;
    }

    public void ApplyCapturedResolution(ScreenResolution resolution)
    {
        var choice = _resolutionChoices.FirstOrDefault(item =>
            item.Width == resolution.Width && item.Height == resolution.Height);
        choice ??= new(resolution.Width, resolution.Height, $"{resolution.Width} × {resolution.Height}");
        if (!_resolutionChoices.Contains(choice))
            _resolutionChoices.Add(choice);
        SelectedResolution = choice;
    }

    public void ApplyCapturedRefreshRate(double hertz)
    {
        // The refresh list is rebuilt first with preserveSelection true, so the captured rate is
        // added if the current resolution does not offer it.
        SetAvailableModes(hertz, preserveSelection: true);
        var choice = _refreshRateChoices.FirstOrDefault(item => item.Hertz == hertz);
        // The label uses two decimals, so 59.94 becomes "59.94 Hz" and 60 becomes "60.00 Hz".
        choice ??= new(hertz, $"{hertz:0.00} Hz");
        if (!_refreshRateChoices.Contains(choice))
            _refreshRateChoices.Add(choice);
        SelectedRefreshRate = choice;
    }

    public void CaptureCurrentState()
    {
        // An unconfirmed or unlisted current input falls back to the monitor-default choice.
        Selected = _currentInputIsConfirmed && _currentInput is { } input
            ? _choices.FirstOrDefault(choice => choice.Code == input) ?? _choices[0]
            : _choices[0];
        // Every feature is enabled and set to the value read from the monitor.
        foreach (var feature in _features)
        {
            feature.Value = feature.CurrentValue;
            feature.IsEnabled = true;
        }
        SelectedScale = _scaleChoices.FirstOrDefault(choice =>
            choice.Percentage == _displayScale?.CurrentPercentage) ?? _scaleChoices[0];
        // Resolution is selected before refresh rate. Its setter may rebuild the refresh list, and
        // that would discard a rate selected earlier.
        SelectedResolution = _resolutionChoices.FirstOrDefault(choice =>
            choice.Width == _resolution?.Current.Width &&
            choice.Height == _resolution?.Current.Height) ?? _resolutionChoices[0];
        // The list now holds the rates for the selected resolution. A current rate missing from it
        // selects the monitor-default entry.
        SelectedRefreshRate = _refreshRateChoices.FirstOrDefault(choice =>
            choice.Hertz == (_displayModes?.Current.RefreshRateHertz ?? _refreshRates?.CurrentHertz)) ??
                              _refreshRateChoices[0];
    }

    /// <summary>
    /// Updates the refresh-rate choices for the effective per-monitor resolution.
    /// </summary>
    private void SetAvailableModes(double? preferredSelection, bool preserveSelection)
    {
        // The list is rebuilt from scratch each time, starting with the null-valued
        // monitor-default entry.
        _refreshRateChoices.Clear();
        var inheritedRefreshRate = new PresetRefreshRateChoice(null, Strings.MonitorDefault);
        _refreshRateChoices.Add(inheritedRefreshRate);

        ScreenResolution targetResolution = null;
        // The target is the explicitly chosen resolution. When monitor default is chosen, the
        // monitor's current resolution is used instead.
        if (_selectedResolution?.Width is { } width && _selectedResolution.Height is { } height)
            targetResolution = new(width, height);
        else
            targetResolution = _resolution?.Current;

        // Display-mode data gives the rates for the target resolution. Without it, the plain
        // refresh-rate list is used only when the target compares equal to the current resolution;
        // otherwise no rates are listed. When both the target and the current resolution are null,
        // they compare equal and the plain list is used.
        var availableModes = targetResolution is null || _displayModes is null
            ? targetResolution == _resolution?.Current
                ? _refreshRates?.AvailableHertz ?? []
                : []
            : _displayModes.RefreshRatesFor(targetResolution);

        foreach (var hertz in availableModes)
            _refreshRateChoices.Add(new(hertz, $"{hertz:0.00} Hz"));
        // A preferred rate the target does not offer is appended only when preserveSelection is
        // true. Otherwise the selection falls back to monitor default.
        if (preserveSelection && preferredSelection is { } missingHertz &&
            _refreshRateChoices.All(choice => choice.Hertz != missingHertz))
        {
            _refreshRateChoices.Add(new(missingHertz, $"{missingHertz:0.00} Hz"));
        }
        // Assigned to the field directly, so the notification is raised explicitly. If
        // preferredSelection is null, this matches the monitor-default entry through
        // FirstOrDefault, or falls back to that entry.
        _selectedRefreshRate = _refreshRateChoices.FirstOrDefault(choice => choice.Hertz == preferredSelection) ??
                               inheritedRefreshRate;
        Raise(nameof(SelectedRefreshRate));
    }
}
