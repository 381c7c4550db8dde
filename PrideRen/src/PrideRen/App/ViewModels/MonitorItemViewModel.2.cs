/*
 * Backs one monitor's settings card: it keeps a MonitorSnapshot and turns user edits to
 * brightness, input source, scale, refresh rate, resolution, power and HDR into calls on the
 * injected services. Brightness and input writes go through LatestValueQueue instances, whose
 * BecameIdle events clear the matching IsApplying flags. The other settings are awaited directly
 * and patch the snapshot on success. External refreshes come in through UpdateFromSnapshot, which
 * rebuilds option lists and selections under the _isUpdatingFromCurrent guard. That guard,
 * together with the per-setting Arm methods, stops programmatic selection changes from being sent
 * back to the device. Generation counters let stale brightness reads and stale polled input states
 * be discarded.
 */
using System.Collections.ObjectModel;
using Adapters;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed class MonitorItemViewModel : ObservableObject, IDisposable, ISliderInteractionTarget
{
    private readonly IMonitorControlService _control;
    private readonly IDisplayScaleService _displayScale;
    private readonly IDisplayRefreshRateService _refreshRate;
    private readonly IDisplayResolutionService _resolution;
    private readonly IHdrService _hdr;
    private readonly IGpuColorProvider? _gpuColor;
    private MonitorProfile? _profile;
    private readonly Action<string> _status;
    private readonly ILocalLog? _log;
    private readonly Func<string, uint, Task>? _brightnessApplied;
    /// <summary>
    /// Feature codes the profile enables for extra sliders; without a profile it is the single code
    /// 16, which IsCustomFeature excludes from sliders anyway.
    /// </summary>
    private HashSet<byte> _featureCodes;
    private readonly LatestValueQueue<uint> _brightnessQueue;
    private readonly LatestValueQueue<byte> _inputQueue;
    private double _brightness;
    /// <summary>
    /// Set from the most recent ApplyBrightnessAsync result: true only when that write failed, so
    /// the idle handler re-reads the device value.
    /// </summary>
    private bool _hasBrightnessTransactionStarted;
    /// <summary>
    /// Incremented on every user brightness change, so a device read started earlier is ignored
    /// when it completes.
    /// </summary>
    private int _brightnessGeneration;
    /// <summary>
    /// While true, selection setters and the Brightness setter update state without writing to the
    /// device; it is set around every programmatic refresh.
    /// </summary>
    private bool _isUpdatingFromCurrent;
    private bool _isApplyingBrightness;
    private bool _isApplyingInput;
    /// <summary>
    /// Stays false until a slider interaction arms it, so bindings that push the initial value
    /// cannot start a brightness write.
    /// </summary>
    private bool _hasBrightnessInput;
    private bool _isBrightnessSequenceActive;
    /// <summary>
    /// Incremented on each confirmed input change; UpdateFromSnapshot compares a poll's generation
    /// against it to drop polls taken before the change.
    /// </summary>
    private int _inputGeneration;
    private InputState _confirmedInputState = InputState.None;
    /// <summary>
    /// The input the user just clicked, shown as pending until the input queue becomes idle.
    /// </summary>
    private byte? _displayedInputValue;
    private bool _isPowerOn = true;
    private bool _hasDisplayScaleInput;
    private DisplayScaleOption? _selectedDisplayScale;
    private bool _isApplyingDisplayScale;
    private bool _hasRefreshRateInput;
    private RefreshRateOption? _selectedRefreshRate;
    private bool _isApplyingRefreshRate;
    private bool _hasResolutionInput;
    private ResolutionOption? _selectedResolution;
    private bool _isApplyingResolution;
    private SaturationSliderViewModel? _saturation;
    private bool _supportsSaturation;
    private ReleaseVisibilityOption? _scheduleInterval;
    private bool _isApplyingHdr;
    private HdrState? _hdrState;
    private bool _canDisableInWindows;
    private string _name = string.Empty;
    private readonly AsyncRelayCommand _toggleHdrCommand;

    public MonitorSnapshot Snapshot { get; private set; }
    public ObservableCollection<DisplayScaleOption> DisplayScaleOptions { get; } = [];
    public ObservableCollection<RefreshRateOption> RefreshRateOptions { get; } = [];
    public ObservableCollection<ResolutionOption> ResolutionOptions { get; } = [];

    public MonitorItemViewModel(
        MonitorSnapshot snapshot, MonitorProfile? profile,
        IMonitorControlService control, IDisplayScaleService displayScale,
        IDisplayRefreshRateService refreshRate,
        IDisplayResolutionService resolution,
        IHdrService hdr,
        Action<string> status,
        Func<string, uint, Task>? brightnessApplied = null,
        IGpuColorProvider? gpuColor = null,
        ILocalLog? log = null)
    {
        Snapshot = snapshot;
        _control = control;
        _displayScale = displayScale;
        _refreshRate = refreshRate;
        _resolution = resolution;
        _hdr = hdr;
        _gpuColor = gpuColor;
        _status = status;
        _log = log;
        _brightnessApplied = brightnessApplied;
        _brightnessQueue = new LatestValueQueue<uint>(ApplyBrightnessAsync);
        _brightnessQueue.Failed += OnBrightnessFailed;
        _brightnessQueue.BecameIdle += OnBrightnessQueueIdle;
        _inputQueue = new LatestValueQueue<byte>(ApplyInputAsync);
        _inputQueue.Failed += OnInputFailed;
        _inputQueue.BecameIdle += OnInputQueueIdle;
        TogglePowerCommand = new AsyncRelayCommand(TogglePowerAsync, CanTogglePower);
        _toggleHdrCommand = new AsyncRelayCommand(ToggleHdrAsync, CanToggleHdr);
        _name = DisplayNameResolver.GetDisplayName(snapshot, profile?.CustomName);
        _featureCodes = (profile?.EnabledFeatureCodes ?? [16]).ToHashSet();
        _profile = profile;
        Inputs = [];
        // Suppresses device writes while the initial lists and selections are filled; it is
        // cleared once they are built.
        _isUpdatingFromCurrent = true;
        // A snapshot without a brightness reading starts the slider at 50.
        _brightness = snapshot.Brightness ?? 50;
        // Resolved against an empty state, so only what the snapshot reports can become confirmed;
        // this also patches Snapshot.CurrentInput and the input-source capability.
        ApplyInputState(MonitorInputSourceResolver.ResolveInputState(InputState.None, snapshot));
        BuildInputs(snapshot);
        BuildDisplayScaleOptions(snapshot);
        BuildRefreshRateOptions(snapshot);
        BuildResolutionOptions(snapshot);
        BuildFeatureSliders();
        UpdateInputButtons();
        _isUpdatingFromCurrent = false;

        // Both probes run without being awaited; their results arrive later and are announced
        // through change notifications, so saturation and HDR controls start hidden.
        if (_gpuColor is not null)
        {
            _ = ProbeGpuColorAsync();
        }
        _ = ProbeHdrAsync();
    }

    public string Id => Snapshot.Identity.StableId;
    public string Name => _name;
    public string TechnicalSummary =>
        (Snapshot.Identity.Manufacturer + StringTable.ahC() + Snapshot.Identity.ProductCode).Trim();
    /// <summary>
    /// Empty when the snapshot has no bounds; otherwise it is built from position, size and the
    /// formatted refresh rate.
    /// </summary>
    public string PositionSummary => Snapshot.Bounds is null ? string.Empty
        : $"{StringTable.aJC()}{Snapshot.Bounds.Left}{StringTable.aC()}{Snapshot.Bounds.Top}{StringTable.aig()}{Snapshot.Bounds.Width}{StringTable.aK()}{Snapshot.Bounds.Height}{FormatRefreshRate(Snapshot.RefreshRateHertz)}";
    public bool SupportsBrightness => Snapshot.Capabilities.SupportsBrightness;
    public bool ShowBrightness => SupportsBrightness;
    public bool IsPrimary => Snapshot.IsPrimary;
    public bool CanSetPrimary => !IsPrimary;
    public string PrimaryDisplayLabel =>
        Localizer.Translate(IsPrimary ? StringTable.ge() : StringTable.gf());
    public string WindowsDisplayNumber => ParseWindowsDisplayNumber(Snapshot.Identity.DeviceName);
    public bool IsInternalDisplay => Snapshot.IsInternalDisplay;
    public string InternalDisplayHint => Localizer.Translate(StringTable.fw());
    /// <summary>
    /// Also true when only fallback or custom inputs exist, so buttons can be offered on monitors
    /// that did not report input support.
    /// </summary>
    public bool SupportsInput => Snapshot.Capabilities.SupportsInputSource
        || Inputs.Count > 0;
    public bool ShowInputSection => !IsInternalDisplay || Inputs.Count > 0;
    /// <summary>
    /// Power control needs DDC/CI and is never offered for the internal panel.
    /// </summary>
    public bool SupportsPower => !IsInternalDisplay && Snapshot.Capabilities.SupportsDdcCi;
    public bool CanDisableInWindows
    {
        get => _canDisableInWindows;
        private set => Set(ref _canDisableInWindows, value, StringTable.aJc());
    }
    public bool IsPowerOn
    {
        get => _isPowerOn;
        // Raises the two label notifications only when the value actually changed.
        private set { if (!Set(ref _isPowerOn, value, StringTable.aJD())) return; Raise(StringTable.aJd()); Raise(StringTable.aJE()); }
    }
    public string PowerButtonLabel =>
        Localizer.Translate(IsPowerOn ? StringTable.gg() : StringTable.gH());
    public string PowerButtonToolTip => IsPowerOn
        ? Localizer.Translate(StringTable.gp())
        : Localizer.Translate(StringTable.gq());
    public bool SupportsDisplayScale =>
        Snapshot.DisplayScale is not null && DisplayScaleOptions.Count > 0;
    public bool SupportsSaturation => _supportsSaturation;
    internal void SetSchedule(ReleaseVisibilityOption? schedule)
    {
        _scheduleInterval = schedule;
        Raise(StringTable.aJM());
        Raise(StringTable.Gd());
    }
    public SaturationSliderViewModel? Saturation => _saturation;
    public bool IsApplyingDisplayScale
    {
        get => _isApplyingDisplayScale;
        private set => Set(ref _isApplyingDisplayScale, value, StringTable.aJe());
    }
    public DisplayScaleOption? SelectedDisplayScale
    {
        get => _selectedDisplayScale;
        set
        {
            // A new selection is applied only when it differs, does not come from a refresh,
            // follows an ArmDisplayScaleInput call, is non-null and scaling is supported; all
            // other cases just store the value.
            if (!Set(ref _selectedDisplayScale, value, StringTable.aJF()) ||
                _isUpdatingFromCurrent || !_hasDisplayScaleInput || value is null ||
                !SupportsDisplayScale)
            {
                return;
            }
            _ = ApplyDisplayScaleAsync(value.Percentage);
        }
    }
    /// <summary>
    /// Stays false until ProbeHdrAsync has completed, because _hdrState starts as null.
    /// </summary>
    public bool SupportsHdr => _hdrState?.IsSupported ?? false;
    public HdrState? ReliableHdrState => _hdrState;
    public bool IsHdrEnabled => _hdrState?.IsEnabled ?? false;
    public bool IsApplyingHdr
    {
        get => _isApplyingHdr;
        private set => Set(ref _isApplyingHdr, value, StringTable.aJf());
    }
    public string HdrButtonLabel =>
        Localizer.Translate(IsHdrEnabled ? StringTable.hR() : StringTable.hS());
    public AsyncRelayCommand ToggleHdrCommand => _toggleHdrCommand;
    public bool SupportsRefreshRate =>
        Snapshot.RefreshRates is not null && RefreshRateOptions.Count > 0;
    public bool IsApplyingRefreshRate
    {
        get => _isApplyingRefreshRate;
        private set => Set(ref _isApplyingRefreshRate, value, StringTable.aJG());
    }
    public RefreshRateOption? SelectedRefreshRate
    {
        get => _selectedRefreshRate;
        set
        {
            if (!Set(ref _selectedRefreshRate, value, StringTable.aJg()) ||
                _isUpdatingFromCurrent || !_hasRefreshRateInput || value is null ||
                !SupportsRefreshRate)
            {
                return;
            }
            _ = ApplyRefreshRateAsync(value.Hertz);
        }
    }
    public bool SupportsResolution =>
        Snapshot.Resolution is not null && ResolutionOptions.Count > 0;
    public bool IsApplyingResolution
    {
        get => _isApplyingResolution;
        private set => Set(ref _isApplyingResolution, value, StringTable.aJH());
    }
    public ResolutionOption? SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (!Set(ref _selectedResolution, value, StringTable.aJh()) ||
                _isUpdatingFromCurrent || !_hasResolutionInput || value is null ||
                !SupportsResolution)
            {
                return;
            }
            _ = ApplyResolutionAsync(value.Width, value.Height);
        }
    }
    public bool InputMayNeedWake => !Snapshot.Capabilities.SupportsInputSource;
    public bool UsesFallbackInputs => Snapshot.Capabilities.InputSourcesAreFallback;
    /// <summary>
    /// Picks the first matching case: inputs exist but the monitor did not report input support;
    /// fallback inputs are in use; then no inputs versus some inputs.
    /// </summary>
    public string InputSourceHint
    {
        get
        {
            if (InputMayNeedWake && Inputs.Count > 0) return Localizer.Translate(StringTable.gr());
            if (UsesFallbackInputs) return Localizer.Translate(StringTable.gs());
            return Inputs.Count == 0 ? Localizer.Translate(StringTable.gt()) : Localizer.Translate(StringTable.gu());
        }
    }
    public bool IsApplyingBrightness { get => _isApplyingBrightness; private set => Set(ref _isApplyingBrightness, value, StringTable.aJI()); }
    public bool IsApplyingInput { get => _isApplyingInput; private set => Set(ref _isApplyingInput, value, StringTable.aJi()); }
    internal int InputGeneration => _inputGeneration;
    /// <summary>
    /// Null when the current input is unconfirmed, so no button is marked active from a guess.
    /// </summary>
    private byte? ActiveInputValue => _confirmedInputState.IsConfirmed ? _confirmedInputState.Value : null;
    /// <summary>
    /// The value is stored only after arming and only if it changed. A write is queued only outside
    /// refreshes and when brightness is supported. The value is rounded, so 42.6 sends 43, and the
    /// generation bump invalidates any pending read-back.
    /// </summary>
    public double Brightness { get => _brightness; set { if (!_hasBrightnessInput || !Set(ref _brightness, value, StringTable.eF())) return; if (_isUpdatingFromCurrent || !SupportsBrightness) return; _brightnessGeneration++; IsApplyingBrightness = true; Raise(StringTable.aJk()); _brightnessQueue.Enqueue((uint)Math.Round(value)); } }
    public string BrightnessCaption => IsApplyingBrightness
        ? $"{Brightness.ToString(StringTable.aiN())}{StringTable.ain()}{Localizer.Translate(StringTable.Gf())}"
        : $"{Brightness.ToString(StringTable.aiN())}{StringTable.aEn()}";
    public bool ShowScheduleIndicator => _scheduleInterval is not null;
    public string ScheduleIndicatorTooltip => _scheduleInterval is null
        ? string.Empty
        : Localizer.TranslateFormat(_scheduleInterval.a()
                ? StringTable.Ge()
                : StringTable.Gd(),
            [_scheduleInterval.B()]);
    public string? SupportMessage
    {
        get
        {
            // For external monitors the message is empty when DDC/CI works; otherwise it is the
            // diagnostic or a generic text.
            if (!Snapshot.IsInternalDisplay)
            {
                return Snapshot.Capabilities.SupportsDdcCi
                    ? string.Empty
                    : Snapshot.Capabilities.Diagnostic ?? Localizer.Translate(StringTable.gV());
            }
            // The internal panel counts as supported only with the WMI backend and brightness
            // support; any other combination shows the diagnostic or the generic text.
            return Snapshot.BrightnessBackend != MonitorBrightnessBackend.WindowsWmi
                || !Snapshot.Capabilities.SupportsBrightness
                ? Snapshot.Capabilities.Diagnostic ?? Localizer.Translate(StringTable.gV())
                : string.Empty;
        }
    }
    public ObservableCollection<InputSource> Inputs { get; }
    public ObservableCollection<InputSourceButtonViewModel> InputButtons { get; } = [];
    public ObservableCollection<FeatureSliderViewModel> FeatureSliders { get; } = [];
    public AsyncRelayCommand TogglePowerCommand { get; }

    private static string FormatRefreshRate(double? hertz)
    {
        // Missing, zero or negative rates add nothing. Rates within 0.05 of a whole number use the
        // whole-number format, so 59.96 prints as 60, while 59.94 keeps the other format.
        if (!hertz.HasValue || hertz.Value <= 0) return string.Empty;
        var rounded = Math.Round(hertz.Value);
        return Math.Abs(hertz.Value - rounded) < 0.05
            ? $"{StringTable.aig()}{rounded.ToString(StringTable.ba())}{StringTable.aj()}"
            : $"{StringTable.aig()}{hertz.Value.ToString(StringTable.aJ())}{StringTable.aj()}";
    }

    private async Task ProbeHdrAsync()
    {
        // No exception handling here, and the task is discarded by the constructor, so a failing
        // probe leaves HDR reported as unsupported.
        var state = await _hdr.ProbeAsync(Snapshot);
        _hdrState = state;
        Raise(StringTable.LoadString3803());
        Raise(StringTable.LoadString3992());
        Raise(StringTable.LoadString3993());
        Raise(StringTable.aJl());
    }

    private async Task ProbeGpuColorAsync()
    {
        // Rebuilds the saturation slider from the probe result and drops it when the capability is
        // unsupported.
        var cap = await _gpuColor!.ProbeAsync(Snapshot);
        _supportsSaturation = cap.IsSupported;
        _saturation = cap.IsSupported
            ? new SaturationSliderViewModel(Snapshot, cap, _gpuColor!, _status)
            : null;
        Raise(StringTable.LoadString3994());
        Raise(StringTable.cd());
    }

    public void SetWindowsTopologyAvailability(
        WindowsDisplayTopologyAvailability availability)
    {
        CanDisableInWindows = availability
            == WindowsDisplayTopologyAvailability.Available;
    }

    public void RefreshLocalization()
    {
        // The display name is recomputed because it may depend on localized text; the other raises
        // refresh translated labels.
        Set(ref _name, DisplayNameResolver.GetDisplayName(Snapshot, _profile?.CustomName), StringTable.EA());
        Raise(StringTable.aJJ());
        Raise(StringTable.aJj());
        Raise(StringTable.aJd());
        Raise(StringTable.aJE());
        Raise(StringTable.aJK());
        Raise(StringTable.aJk());
        Raise(StringTable.aJL());
        Raise(StringTable.Gd());
        Raise(StringTable.aJl());
        foreach (var button in DisplayScaleOptions) button.RaiseLabelChanged();
        foreach (var button in InputButtons) button.RaiseStateChanged();
    }

    /// <summary>
    /// Only enables Brightness writes; it does not open a queue sequence.
    /// </summary>
    public void ArmBrightnessInput() => _hasBrightnessInput = true;

    public void BeginBrightnessInput()
    {
        ArmBrightnessInput();
        // Repeated begin calls are ignored, so BeginSequence and EndSequence stay paired on the
        // queue.
        if (_isBrightnessSequenceActive) return;
        _isBrightnessSequenceActive = true;
        _brightnessQueue.BeginSequence();
    }

    public void EndBrightnessInput()
    {
        if (!_isBrightnessSequenceActive) return;
        _isBrightnessSequenceActive = false;
        _brightnessQueue.EndSequence();
    }

    internal void UpdateBrightnessFromDevice(uint brightness)
    {
        // Device readings are clamped to 100 and written straight to the field, so a reading of
        // 120 shows as 100 and nothing is sent back.
        _isUpdatingFromCurrent = true;
        _brightness = Math.Min(brightness, 100);
        Raise(StringTable.eF());
        Raise(StringTable.aJk());
        _isUpdatingFromCurrent = false;
    }

    private async Task RefreshBrightnessAsync(int generation)
    {
        var result = await _control.GetBrightnessAsync(Id);
        var (operation, value) = result;
        // Drops the result if the user changed brightness after this read started.
        if (generation != _brightnessGeneration) return;
        _isUpdatingFromCurrent = true;
        // On a failed or empty read it falls back to the snapshot brightness, then to the current
        // value.
        _brightness = operation.IsSuccess && value.HasValue ? Math.Min(value.Value, 100) : Snapshot.Brightness ?? _brightness;
        Raise(StringTable.eF());
        Raise(StringTable.aJk());
        _isUpdatingFromCurrent = false;
    }

    internal void ApplyPrimaryFlag(bool isPrimary)
    {
        // A no-op when the flag already matches, which avoids redundant notifications.
        if (Snapshot.IsPrimary == isPrimary) return;
        Snapshot = Snapshot with { IsPrimary = isPrimary };
        Raise(StringTable.aJO());
        Raise(StringTable.aJq());
        Raise(StringTable.aJR());
        Raise(StringTable.aJJ());
    }

    /// <summary>
    /// Takes the digits right after the last case-insensitive occurrence of the marker text,
    /// stopping at the first non-digit. For example, marker followed by "3abc" yields "3". A
    /// missing name, a missing marker or no digits all return the fallback text.
    /// </summary>
    internal static string ParseWindowsDisplayNumber(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return StringTable.aJv();
        var marker = deviceName.LastIndexOf(StringTable.aBg(), StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return StringTable.aJv();
        var start = marker + StringTable.aBg().Length;
        var end = start;
        while (end < deviceName.Length && char.IsDigit(deviceName[end])) end++;
        return end <= start ? StringTable.aJv() : deviceName[start..end];
    }

    public void Dispose()
    {
        // Queues are disposed before the sliders; disposal does not unsubscribe the queue event
        // handlers.
        _brightnessQueue.Dispose();
        _inputQueue.Dispose();
        foreach (var slider in FeatureSliders) slider.Dispose();
        _saturation?.Dispose();
    }

    private void OnBrightnessFailed(Exception exception) => _status(exception.Message);

    private async Task ApplyBrightnessAsync(uint value)
    {
        var result = await _control.SetBrightnessAsync(Id, value);
        // Overwritten on every write, so only the outcome of the last write before idle decides
        // whether a read-back happens.
        _hasBrightnessTransactionStarted = !result.IsSuccess;
        // The brightness callback runs only after a successful write and is awaited before the
        // status is reported.
        if (result.IsSuccess && _brightnessApplied is not null) await _brightnessApplied(Id, value);
        _status(result.IsSuccess ? $"{Name}{StringTable.LoadString3914()}{value}{StringTable.LoadString3966()}" : result.Message);
    }

    /// <summary>
    /// Runs when the queue drains; it clears the applying caption and, after a failed final write,
    /// reloads the real value under the current generation.
    /// </summary>
    private void OnBrightnessQueueIdle()
    {
        IsApplyingBrightness = false;
        Raise(StringTable.aJk());
        if (_hasBrightnessTransactionStarted) _ = RefreshBrightnessAsync(_brightnessGeneration);
    }

    private async Task ApplyInputAsync(byte code)
    {
        // The name is looked up for the status text; codes not in the list are shown by their
        // formatted code.
        var selected = Inputs.FirstOrDefault(source => source.Code == code);
        _status(Name + StringTable.aig() + (selected?.Name ?? $"{StringTable.afw()}{code.ToString(StringTable.afX())}") + StringTable.LoadString3985());
        var result = await _control.SetInputAsync(Id, code);
        // Only a successful write confirms the input; a failure leaves the previous confirmed
        // state in place.
        if (result.IsSuccess) OnInputChanged(code);
        _status(result.IsSuccess ? Name + StringTable.aig() + (selected?.Name ?? $"{StringTable.afw()}{code.ToString(StringTable.afX())}") + StringTable.LoadString3986() : result.Message);
    }

    /// <summary>
    /// Also reachable from outside the class; the generation bump makes any poll started earlier
    /// ignore its own input reading.
    /// </summary>
    internal void OnInputChanged(byte code)
    {
        _inputGeneration++;
        ApplyInputState(new InputState(code, InputStateSource.Operation, DateTimeOffset.UtcNow));
        Raise(StringTable.aJO());
        Raise(StringTable.aJo());
        Raise(StringTable.aJK());
        UpdateInputButtons();
    }

    private void ApplyInputState(InputState state)
    {
        _confirmedInputState = state;
        // A confirmed state also marks the snapshot as supporting input selection, which flips
        // InputMayNeedWake to false; an unconfirmed state clears CurrentInput but leaves
        // capabilities as they are.
        Snapshot = Snapshot with
        {
            CurrentInput = state.IsConfirmed ? state.Value : null,
            Capabilities = state.IsConfirmed
                ? Snapshot.Capabilities with { SupportsInputSource = true } : Snapshot.Capabilities
        };
    }

    internal void ApplyProfile(MonitorProfile? profile)
    {
        _profile = profile;
        Set(ref _name, DisplayNameResolver.GetDisplayName(Snapshot, profile?.CustomName), StringTable.EA());
        var codes = (profile?.EnabledFeatureCodes ?? [16]).ToHashSet();
        // Sliders are rebuilt, disposing the old ones, only when the enabled code set really
        // changed.
        if (!codes.SetEquals(_featureCodes))
        {
            _featureCodes = codes;
            BuildFeatureSliders();
        }
        // Always rebuilt, since custom names, hidden codes or order may have changed in the
        // profile.
        BuildInputs(Snapshot);
    }

    private void BuildFeatureSliders()
    {
        // Old sliders are disposed before the collection is cleared, so none outlive the list.
        foreach (var existing in FeatureSliders) existing.Dispose();
        FeatureSliders.Clear();
        foreach (var feature in Snapshot.Capabilities.AdjustableFeatures.Where(IsCustomFeature))
            FeatureSliders.Add(new FeatureSliderViewModel(Id, feature, _control, _status));
    }

    /// <summary>
    /// A slider is created only for luminance features that report a percentage, are not code 16
    /// and are enabled in the profile.
    /// </summary>
    private bool IsCustomFeature(MonitorFeature feature)
        => feature.Kind == FeatureKind.Luminance
           && feature.Percentage is not null
           && feature.Code != 16
           && _featureCodes.Contains(feature.Code);

    private void UpdateInputButtons()
    {
        // Each button is marked active when it matches the confirmed input, and pending when it is
        // the clicked input during an apply.
        foreach (var button in InputButtons)
            button.SetState(button.Code == ActiveInputValue, IsApplyingInput && button.Code == _displayedInputValue);
    }

    internal Task WhenBrightnessIdle() => _brightnessQueue.WhenIdle;
    internal Task WhenInputIdle() => _inputQueue.WhenIdle;

    internal void UpdateFromSnapshot(MonitorSnapshot current, int? inputGeneration = null)
    {
        // A poll taken before the latest input change (poll generation 4, current 5) keeps the
        // confirmed state; so does any poll during an apply.
        var suppressPollingInput = inputGeneration.HasValue && inputGeneration.Value < _inputGeneration;
        var nextInputState = IsApplyingInput || suppressPollingInput
            ? _confirmedInputState
            : MonitorInputSourceResolver.ResolveInputState(_confirmedInputState, current);
        Snapshot = current;
        ApplyInputState(nextInputState);
        _isUpdatingFromCurrent = true;
        BuildInputs(current);
        // Option lists that are being applied are left alone, so a refresh cannot change the
        // selection mid-change.
        if (!IsApplyingDisplayScale) BuildDisplayScaleOptions(current);
        if (!IsApplyingRefreshRate) BuildRefreshRateOptions(current);
        if (!IsApplyingResolution) BuildResolutionOptions(current);
        // While a brightness write is pending, polled values would make the slider jump back, so
        // they are skipped.
        if (!IsApplyingBrightness && current.Brightness is { } brightness) _brightness = brightness;
        Raise(StringTable.aJO());
        Raise(StringTable.aJP());
        Raise(StringTable.aJp());
        Raise(StringTable.aJQ());
        Raise(StringTable.aJL());
        Raise(StringTable.eF());
        Raise(StringTable.aJk());
        Raise(StringTable.aJq());
        Raise(StringTable.aJR());
        Raise(StringTable.aJJ());
        Raise(StringTable.aJr());
        Raise(StringTable.aJj());
        Raise(StringTable.aJo());
        Raise(StringTable.aJK());
        Raise(StringTable.aJS());
        Raise(StringTable.aJs());
        Raise(StringTable.aJT());
        Raise(StringTable.aJt());
        Raise(StringTable.aJU());
        Raise(StringTable.aJu());
        Raise(StringTable.aJV());
        UpdateInputButtons();
        _isUpdatingFromCurrent = false;
    }

    public void ArmDisplayScaleInput() => _hasDisplayScaleInput = true;

    internal Task RequestDisplayScale(uint percentage) => ApplyDisplayScaleAsync(percentage);

    private async Task ApplyDisplayScaleAsync(uint percentage)
    {
        // The applying flag stays set across the await; the setter's guard does not use it, so
        // another selection can start a second change meanwhile.
        IsApplyingDisplayScale = true;
        _status($"{Name}{StringTable.LoadString3982()}{percentage}{StringTable.LoadString3983()}");
        var previousPercentage = Snapshot.DisplayScale?.CurrentPercentage;
        var result = await _displayScale.SetScaleAsync(Snapshot, percentage);
        // On success only the current percentage of the stored snapshot is patched; the option
        // list is not rebuilt.
        if (result.IsSuccess && Snapshot.DisplayScale is { } scale)
        {
            Snapshot = Snapshot with
            {
                DisplayScale = scale with { CurrentPercentage = percentage }
            };
            Raise(StringTable.aJO());
            _status($"{Name}{StringTable.LoadString3982()}{percentage}{StringTable.LoadString3984()}");
        }
        else
        {
            // On failure the selection is put back to the previous percentage through the field,
            // so the setter does not try to apply it again.
            _isUpdatingFromCurrent = true;
            _selectedDisplayScale = DisplayScaleOptions.FirstOrDefault(option =>
                option.Percentage == previousPercentage);
            Raise(StringTable.aJF());
            _isUpdatingFromCurrent = false;
            _status(result.Message);
        }
        IsApplyingDisplayScale = false;
    }

    private void BuildDisplayScaleOptions(MonitorSnapshot snapshot)
    {
        var percentages = snapshot.DisplayScale?.AvailablePercentages ?? [];
        // Rebuilt only when the percentage sequence differs, which keeps existing option objects
        // and their bindings otherwise; the selection is always re-resolved.
        if (!DisplayScaleOptions.Select(option => option.Percentage).SequenceEqual(percentages))
        {
            DisplayScaleOptions.Clear();
            foreach (var percentage in percentages)
            {
                DisplayScaleOptions.Add(new DisplayScaleOption(
                    percentage,
                    percentage == snapshot.DisplayScale?.RecommendedPercentage));
            }
        }
        _selectedDisplayScale = DisplayScaleOptions.FirstOrDefault(option =>
            option.Percentage == snapshot.DisplayScale?.CurrentPercentage);
        Raise(StringTable.aJF());
    }

    private void BuildInputs(MonitorSnapshot snapshot)
    {
        // Profile custom inputs are ignored when the snapshot says its input list is already
        // corrected.
        var discovered = snapshot.Capabilities.InputSourcesAreCorrected
            ? []
            : (List<InputSource>)[.. _profile?.CustomInputs ?? []];
        var all = snapshot.Capabilities.InputSources
            .Concat(discovered)
            .GroupBy(source => source.Code)
            .Select(group => group.Last())
            .ToList();
        var visible = MonitorInputSourceResolver.VisibleInputs(all, _profile?.HiddenInputCodes);
        visible = MonitorInputSourceResolver.OrderByCustom(visible, _profile?.InputOrder);
        // Compared by code and name in display order; an unchanged list keeps the existing buttons
        // and their states.
        if (Inputs.Select(source => (source.Code, source.Name)).SequenceEqual(visible.Select(source => (source.Code, source.Name))))
        {
            return;
        }
        Inputs.Clear();
        InputButtons.Clear();
        foreach (var input in visible)
        {
            Inputs.Add(input);
            InputButtons.Add(new(input, InvokeInput));
        }
        UpdateInputButtons();
    }

    private async Task TogglePowerAsync()
    {
        var target = !IsPowerOn;
        _status(Name + StringTable.aig() + (target ? StringTable.LoadString3996() : StringTable.LoadString3995()) + StringTable.aJn());
        var result = await _control.SetPowerAsync(Id, target);
        // The power flag changes only on success, so a failed command leaves the button label as
        // it was.
        if (result.IsSuccess) IsPowerOn = target;
        _status(result.IsSuccess ? Name + StringTable.aig() + (target ? StringTable.LoadString3998() : StringTable.LoadString3997()) + StringTable.y() : result.Message);
    }

    private bool CanTogglePower() => SupportsPower;
    private bool CanToggleHdr() => SupportsHdr;

    private async Task ToggleHdrAsync()
    {
        // Guards direct calls as well as the command; it also means _hdrState is non-null below.
        if (!SupportsHdr) return;
        var target = !IsHdrEnabled;
        IsApplyingHdr = true;
        var result = await _hdr.SetHdrEnabledAsync(Snapshot, target);
        if (result.IsSuccess)
        {
            _hdrState = _hdrState!.Value with { IsEnabled = target };
            Raise(StringTable.LoadString3803());
            Raise(StringTable.LoadString3993());
            Raise(StringTable.aJl());
        }
        else
        {
            // Failures are logged as well as shown; the status message is reported in both cases.
            _log?.Error(StringTable.eI(),
                $"{Name}{StringTable.aig()}{result.Message}", null);
        }
        _status(result.Message);
        IsApplyingHdr = false;
    }

    public void ArmRefreshRateInput() => _hasRefreshRateInput = true;

    internal Task RequestRefreshRate(double hertz) => ApplyRefreshRateAsync(hertz);

    private async Task ApplyRefreshRateAsync(double targetHertz)
    {
        IsApplyingRefreshRate = true;
        _status($"{Name}{StringTable.LoadString3987()}{targetHertz.ToString(StringTable.ba())}{StringTable.LoadString3988()}");
        // Remembered before the call so a failed change can restore the previous selection.
        var previousHz = Snapshot.RefreshRates?.CurrentHertz;
        var result = await _refreshRate.SetRefreshRateAsync(Snapshot, targetHertz);
        if (result.IsSuccess && Snapshot.RefreshRates is { } info)
        {
            // Both the refresh-rate info and the summary rate are updated, so PositionSummary
            // shows the new value.
            Snapshot = Snapshot with
            {
                RefreshRates = info with { CurrentHertz = targetHertz },
                RefreshRateHertz = targetHertz
            };
            Raise(StringTable.aJO());
            Raise(StringTable.aJt());
            _status($"{Name}{StringTable.LoadString3987()}{targetHertz.ToString(StringTable.ba())}{StringTable.LoadString3989()}");
        }
        else
        {
            _isUpdatingFromCurrent = true;
            // Matches by exact double equality against the previous rate; if no option matches,
            // the selection becomes null.
            _selectedRefreshRate = RefreshRateOptions.FirstOrDefault(option =>
                option.Hertz == previousHz);
            Raise(StringTable.aJg());
            _isUpdatingFromCurrent = false;
            _status(result.Message);
        }
        IsApplyingRefreshRate = false;
    }

    private void BuildRefreshRateOptions(MonitorSnapshot snapshot)
    {
        var rates = snapshot.RefreshRates?.AvailableHertz ?? [];
        // Same reuse rule as the scale list: rebuilt only when the rate sequence differs.
        if (!RefreshRateOptions.Select(option => option.Hertz).SequenceEqual(rates))
        {
            RefreshRateOptions.Clear();
            foreach (var hz in rates) RefreshRateOptions.Add(new(hz));
        }
        _selectedRefreshRate = RefreshRateOptions.FirstOrDefault(option =>
            option.Hertz == snapshot.RefreshRates?.CurrentHertz);
        Raise(StringTable.aJg());
    }

    public void ArmResolutionInput() => _hasResolutionInput = true;

    internal Task RequestResolution(int width, int height) =>
        ApplyResolutionAsync(width, height);

    private async Task ApplyResolutionAsync(int width, int height)
    {
        IsApplyingResolution = true;
        _status($"{Name}{StringTable.LoadString3990()}{width}{StringTable.aK()}{height}{StringTable.aJn()}");
        var previous = Snapshot.Resolution?.Current;
        var result = await _resolution.SetResolutionAsync(Snapshot, width, height);
        if (result.IsSuccess && Snapshot.Resolution is { } current)
        {
            Snapshot = Snapshot with
            {
                Resolution = current with { Current = new ScreenResolution(width, height) }
            };
            Raise(StringTable.aJO());
            Raise(StringTable.aJt());
            _status($"{Name}{StringTable.LoadString3990()}{width}{StringTable.aK()}{height}{StringTable.LoadString3991()}");
        }
        else
        {
            _isUpdatingFromCurrent = true;
            // Compares width and height separately; a null previous resolution leaves nothing
            // selected.
            _selectedResolution = ResolutionOptions.FirstOrDefault(option =>
                option.Width == previous?.Width && option.Height == previous?.Height);
            Raise(StringTable.aJh());
            _isUpdatingFromCurrent = false;
            _status(result.Message);
        }
        IsApplyingResolution = false;
    }

    private void BuildResolutionOptions(MonitorSnapshot snapshot)
    {
        var current = snapshot.Resolution?.Current;
        var resolutions = snapshot.Resolution?.AvailableResolutions ?? [];
        // Rebuilt only when the width and height pairs differ in value or order.
        if (!ResolutionOptions.Select(option => (option.Width, option.Height))
                .SequenceEqual(resolutions.Select(option => (option.Width, option.Height))))
        {
            ResolutionOptions.Clear();
            foreach (var resolution in resolutions)
                ResolutionOptions.Add(new ResolutionOption(resolution.Width, resolution.Height));
        }
        _selectedResolution = ResolutionOptions.FirstOrDefault(option =>
            option.Width == current?.Width && option.Height == current?.Height);
        Raise(StringTable.aJh());
    }

    private void InvokeInput(InputSourceButtonViewModel button)
    {
        // Clicking the input that is already active is ignored unless an apply is running, so a
        // click during an apply can queue a switch back.
        if (!SupportsInput || (button.Code == ActiveInputValue && !IsApplyingInput))
            return;
        _displayedInputValue = button.Code;
        IsApplyingInput = true;
        UpdateInputButtons();
        _status(InputMayNeedWake
            ? Name + StringTable.aJN() + button.Name + StringTable.aJn()
            : Name + StringTable.aig() + button.Name + StringTable.aJm());
        // Buttons are marked pending before the write is queued; OnInputQueueIdle clears the
        // pending mark.
        _inputQueue.Enqueue(button.Code);
    }

    private void OnInputFailed(Exception exception) => _status(exception.Message);

    /// <summary>
    /// Runs after the queue drains, whether the last write succeeded or failed.
    /// </summary>
    private void OnInputQueueIdle()
    {
        IsApplyingInput = false;
        _displayedInputValue = null;
        UpdateInputButtons();
    }

    /// <summary>
    /// The slider interaction interface maps onto the brightness arm, begin and end methods.
    /// </summary>
    void ISliderInteractionTarget.ArmInput() => ArmBrightnessInput();
    void ISliderInteractionTarget.BeginInput() => BeginBrightnessInput();
    void ISliderInteractionTarget.EndInput() => EndBrightnessInput();
}
