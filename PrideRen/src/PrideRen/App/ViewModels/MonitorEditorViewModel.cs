/*
 * Backs the editor for one monitor. It reads a MonitorSnapshot and a MonitorProfile, builds
 * editable lists of inputs and feature toggles, and keeps the user's name, input and feature edits
 * local until SyncToProfile writes them back to the profile. The schedule setters and ResetInputs
 * are exceptions and write to the profile at once. An optional live MonitorItemViewModel supplies
 * runtime state such as HDR, saturation, power and software gamma, and its PropertyChanged event
 * is relayed for the gamma-related properties. OnLiveMonitorChanged swaps in a new snapshot and
 * reconciles the input and feature lists in place, so existing item view models and their unsaved
 * edits survive a refresh.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.App.Views;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Strings = PrideRen.App.Localization.StringCatalog;

namespace PrideRen.App.ViewModels;

public sealed class MonitorEditorViewModel : ObservableObject
{
    private readonly IMonitorControlService _control;
    private readonly Action<string> _setStatus;
    private MonitorItemViewModel? _liveMonitor;
    /// <summary>
    /// Kept so DetachLiveMonitor can unsubscribe the exact delegate instance that
    /// AttachLiveMonitorMetrics added.
    /// </summary>
    private PropertyChangedEventHandler? _liveMonitorMetricsHandler;
    /// <summary>
    /// Receives this editor; defaults to ShowInputWizard when the caller passes nothing.
    /// </summary>
    private readonly Action<MonitorEditorViewModel> _openInputWizard;
    /// <summary>
    /// Gets the formatted confirmation text and returns true to go ahead with the restore.
    /// </summary>
    private readonly Func<string, bool> _confirmRestoreSoftwareGammaBaseline;
    /// <summary>
    /// These two are edited by the UI and copied back into Profile only in SyncToProfile.
    /// </summary>
    private string _customName;
    private string _reassociationKey;
    /// <summary>
    /// Raw text from the add-input form; AddInput parses it as hex.
    /// </summary>
    private string _newInputCode = "0x00";
    private string _newInputName = "";

    public MonitorEditorViewModel(
        MonitorSnapshot snapshot,
        MonitorProfile profile,
        IMonitorControlService control,
        Action<string> status,
        MonitorItemViewModel? liveMonitor = null,
        Action<MonitorEditorViewModel>? openWizard = null,
        Func<string, bool>? confirmRestoreSoftwareGammaBaseline = null)
    {
        Snapshot = snapshot;
        Profile = profile;
        _control = control;
        _setStatus = status;
        _liveMonitor = liveMonitor;
        // Does nothing when no live monitor was given, so live-state properties then fall back to
        // their null or false defaults.
        AttachLiveMonitorMetrics();
        _openInputWizard = openWizard ?? ShowInputWizard;
        // The default prompt is a modal dialog whose confirm button is the default button.
        _confirmRestoreSoftwareGammaBaseline = confirmRestoreSoftwareGammaBaseline
            ?? (name => ConfirmDialogWindow.Ask(
                Strings.RestoreSoftwareGammaBaselineTitle,
                name,
                Strings.RestoreSessionBaselineAction,
                Strings.Cancel,
                defaultToConfirm: true));
        _customName = profile.CustomName;
        _reassociationKey = profile.ReassociationKey;
        // Subscribed before RebuildInputs so each Add during the first build updates the up and
        // down move limits.
        Inputs.CollectionChanged += OnInputsChanged;
        RebuildInputs();

        // Features with blank names are dropped. Ordering by VCP code index gives the same order
        // that RebuildEditableCapabilities reproduces later.
        foreach (var feature in snapshot.Capabilities.AdjustableFeatures
            .Where(static feature => !string.IsNullOrWhiteSpace(feature.Name))
            .OrderBy(static feature => VcpCodeLookup.GetCodeIndex(feature.Code)))
        {
            var editor = new FeatureToggleViewModel(feature, profile.EnabledFeatureCodes.Contains(feature.Code));
            Features.Add(editor);
            // A rare feature is tucked into RareFeatures only while it is disabled in the profile.
            // An enabled rare feature stays among the common ones. This split is made only when an
            // editor is created.
            if (editor.IsRare && !editor.IsEnabled)
            {
                RareFeatures.Add(editor);
            }
            else
            {
                CommonFeatures.Add(editor);
            }
        }

        AddInputCommand = new RelayCommand(AddInput);
        ResetInputsCommand = new RelayCommand(ResetInputs);
        OpenInputWizardCommand = new RelayCommand(OpenInputWizard);
        // CanExecute reads live-monitor state, so RaiseCanExecuteChanged is called wherever that
        // state may have changed.
        RestoreSoftwareGammaBaselineCommand = new AsyncRelayCommand(
            RestoreSoftwareGammaBaselineAsync,
            () => CanRestoreSoftwareGammaBaseline);
    }

    /// <summary>
    /// The setter is private because OnLiveMonitorChanged replaces the snapshot.
    /// </summary>
    public MonitorSnapshot Snapshot { get; private set; }
    public MonitorProfile Profile { get; }
    internal MonitorItemViewModel? LiveMonitor => _liveMonitor;
    public string Id => Snapshot.Identity.StableId;

    /// <summary>
    /// This and the following live-state properties yield null, false or the unavailable text when
    /// no live monitor is attached.
    /// </summary>
    public HdrState? ReliableHdrState => _liveMonitor?.ReliableHdrState;

    public uint? ConfirmedSaturationPercentage
        => _liveMonitor?.Saturation?.ConfirmedPercentage;

    public bool SupportsSoftwareGamma
        => _liveMonitor?.SupportsSoftwareGamma ?? false;

    public bool CanRestoreSoftwareGammaBaseline
        => _liveMonitor?.CanRestoreSoftwareGammaBaseline ?? false;

    public string SoftwareGammaDiagnostic
        => _liveMonitor?.SoftwareGammaDiagnostic
        ?? Strings.SoftwareGammaUnavailableDetail;

    public double? ConfirmedSoftwareGammaFactor
        => _liveMonitor?.ConfirmedSoftwareGammaFactor;

    /// <summary>
    /// With no live monitor, power support is inferred: any external display that reports DDC/CI.
    /// </summary>
    public bool SupportsMonitorPower
        => _liveMonitor?.SupportsPower
        ?? (!Snapshot.IsInternalDisplay && Snapshot.Capabilities.SupportsDdcCi);

    public string DisplayName => Adapters.DisplayNameResolver.GetDisplayName(Snapshot, CustomName);
    public string DetectedName => Adapters.DisplayNameResolver.GetDisplayName(Snapshot);
    public string WindowsDisplayNumber => MonitorItemViewModel.ParseWindowsDisplayNumber(DeviceName);
    public bool IsPrimary => Snapshot.IsPrimary;
    public bool IsInternalDisplay => Snapshot.IsInternalDisplay;
    public bool ShowSoftwareGammaSection => !Snapshot.IsInternalDisplay;
    public bool SupportsDdcCi => Snapshot.Capabilities.SupportsDdcCi;
    public bool ShowInputSurface => !IsInternalDisplay && Snapshot.Capabilities.SupportsInputSource;
    /// <summary>
    /// For external displays, ShowAvailableSettings and ShowNoDdcControls are exact opposites; both
    /// are false for an internal display.
    /// </summary>
    public bool ShowAvailableSettings => !IsInternalDisplay && SupportsDdcCi && Features.Count > 0;
    public bool ShowNoDdcControls => !IsInternalDisplay &&
        (!SupportsDdcCi || Features.Count == 0);
    public bool HasBadge => IsPrimary || IsInternalDisplay;
    public string BadgeText => IsPrimary
        ? Strings.PrimaryDisplay
        : IsInternalDisplay ? Strings.InternalDisplay : string.Empty;
    public string MasterSummary => MonitorGeometry.FormatActiveResolution(Snapshot) ?? string.Empty;
    /// <summary>
    /// Null and blank parts are filtered out, so a missing resolution or refresh rate leaves no
    /// dangling separator. For example, 59.94 Hz is formatted with F0 as "60" plus the hertz
    /// suffix.
    /// </summary>
    public string IdentitySummary => string.Join(
        Strings.BulletSeparator,
        new[]
        {
            Manufacturer,
            Model,
            MonitorGeometry.FormatActiveResolution(Snapshot),
            Snapshot.RefreshRateHertz is > 0
                ? $"{Snapshot.RefreshRateHertz.Value:F0}{Strings.HertzSuffix}"
                : null
        }.Where(static value => !string.IsNullOrWhiteSpace(value)));
    public string Manufacturer => Snapshot.Identity.Manufacturer;
    public string Model => Snapshot.Identity.ProductCode;
    public string SerialNumber => Snapshot.Identity.SerialNumber;
    public string HardwareId => Snapshot.Identity.StableId;
    public string DisplayPath => Snapshot.Identity.DisplayPath;
    public string DeviceName => Snapshot.Identity.DeviceName;
    public string PositionSummary
    {
        get
        {
            if (Snapshot.Bounds is null)
            {
                return Strings.PositionUnavailable;
            }

            // Shows the top-left desktop coordinate, then the resolution, then the refresh rate,
            // which is appended only when it is above zero.
            var summary = $"{Snapshot.Bounds.Left},{Snapshot.Bounds.Top}{Strings.BulletSeparator}{MonitorGeometry.FormatActiveResolution(Snapshot)}";
            return Snapshot.RefreshRateHertz is > 0
                ? summary + $"{Strings.BulletSeparator}{Snapshot.RefreshRateHertz.Value:F0}{Strings.HertzSuffix}"
                : summary;
        }
    }
    /// <summary>
    /// The guard arm comes first, so an internal display reads as internal whatever connector it
    /// reports.
    /// </summary>
    public string ConnectionSummary => Snapshot.ConnectorTechnology switch
    {
        _ when Snapshot.IsInternalDisplay => Strings.InternalDisplay,
        ConnectorTechnology.DisplayPort => Strings.ConnectorDisplayPortShort,
        ConnectorTechnology.Hdmi => Strings.ConnectorHdmiShort,
        ConnectorTechnology.Dvi => Strings.ConnectorDviShort,
        _ => Strings.Unknown
    };
    public bool UsesFallbackInputs => Snapshot.Capabilities.InputSourcesAreFallback;
    /// <summary>
    /// The fallback message takes precedence over the found and missing counts.
    /// </summary>
    public string InputDiscoveryMessage => UsesFallbackInputs
        ? Strings.InputValuesFallbackMessage
        : Inputs.Count == 0
            ? Strings.InputValuesMissingMessage
            : Strings.InputValuesFound(Inputs.Count);
    public string CustomName
    {
        get => _customName;
        set
        {
            // Set returns false for an unchanged value, which skips the dependent notifications.
            if (!Set(ref _customName, value)) return;
            Raise(nameof(ShowRenamePlaceholder));
            Raise(nameof(DisplayName));
        }
    }
    public bool ShowRenamePlaceholder => string.IsNullOrWhiteSpace(CustomName);
    public string ReassociationKey { get => _reassociationKey; set => Set(ref _reassociationKey, value); }
    public string NewInputCode
    {
        get => _newInputCode; set => Set(ref _newInputCode, value);
    }
    public string NewInputName
    {
        get => _newInputName; set => Set(ref _newInputName, value);
    }

    public ObservableCollection<InputEditorViewModel> Inputs { get; } = [];
    public ObservableCollection<FeatureToggleViewModel> Features { get; } = [];
    public ObservableCollection<FeatureToggleViewModel> CommonFeatures { get; } = [];
    public ObservableCollection<FeatureToggleViewModel> RareFeatures { get; } = [];
    public bool HasRareFeatures => RareFeatures.Count > 0;

    /// <summary>
    /// Unlike CustomName, the schedule setters write straight to Profile and always re-raise
    /// IsScheduleValid.
    /// </summary>
    public bool ScheduleEnabled
    {
        get => Profile.ScheduleEnabled;
        set
        {
            Profile.ScheduleEnabled = value;
            Raise(nameof(ScheduleEnabled));
            Raise(nameof(IsScheduleValid));
        }
    }

    public string ScheduleStart
    {
        get => Profile.ScheduleStart;
        set
        {
            Profile.ScheduleStart = value;
            Raise(nameof(ScheduleStart));
            Raise(nameof(IsScheduleValid));
        }
    }

    public string ScheduleEnd
    {
        get => Profile.ScheduleEnd;
        set
        {
            Profile.ScheduleEnd = value;
            Raise(nameof(ScheduleEnd));
            Raise(nameof(IsScheduleValid));
        }
    }

    /// <summary>
    /// A disabled schedule is always valid. Otherwise both times must match exact 24-hour "HH:mm":
    /// "07:30" passes, "7:30" and "24:00" fail.
    /// </summary>
    public bool IsScheduleValid =>
        !ScheduleEnabled || TryParseTime(ScheduleStart, out _) && TryParseTime(ScheduleEnd, out _);

    public bool NeedsInputDetectionReview
        => MonitorInputSourceResolver.NeedsInputDetectionReview(Snapshot, Profile);

    public RelayCommand AddInputCommand { get; }
    public RelayCommand ResetInputsCommand { get; }
    public RelayCommand OpenInputWizardCommand { get; }
    public AsyncRelayCommand RestoreSoftwareGammaBaselineCommand { get; }

    /// <summary>
    /// Captures the current live monitor and stable ID, asks for confirmation, then re-validates
    /// before delegating the restore to that monitor.
    /// </summary>
    internal async Task RestoreSoftwareGammaBaselineAsync()
    {
        if (!CanRestoreSoftwareGammaBaseline ||
            _liveMonitor is not { } expectedTarget)
        {
            return;
        }

        var expectedStableId = Snapshot.Identity.StableId;
        // The live monitor must describe the same display as this editor, compared
        // case-insensitively.
        if (!string.Equals(
                expectedTarget.Snapshot.Identity.StableId,
                expectedStableId,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var message = Strings.RestoreSoftwareGammaBaselineConfirm(DisplayName);
        // The prompt can run for a while, so everything is re-checked below before anything is
        // restored.
        if (!_confirmRestoreSoftwareGammaBaseline(message))
        {
            return;
        }

        // Proceeds only if the live monitor is still the same instance, both stable IDs still
        // match the captured one, and restore is still possible. Any mismatch cancels silently.
        if (!ReferenceEquals(_liveMonitor, expectedTarget) ||
            !string.Equals(
                Snapshot.Identity.StableId,
                expectedStableId,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                expectedTarget.Snapshot.Identity.StableId,
                expectedStableId,
                StringComparison.OrdinalIgnoreCase) ||
            !expectedTarget.CanRestoreSoftwareGammaBaseline)
        {
            return;
        }

        await expectedTarget.RestoreSoftwareGammaBaselineAsync();
    }

    /// <summary>
    /// Re-raises the text properties that depend on the string catalog and cascades the refresh to
    /// every input and feature editor.
    /// </summary>
    public void RefreshLocalization()
    {
        Raise(nameof(DisplayName));
        Raise(nameof(DetectedName));
        Raise(nameof(WindowsDisplayNumber));
        Raise(nameof(BadgeText));
        Raise(nameof(MasterSummary));
        Raise(nameof(IdentitySummary));
        Raise(nameof(PositionSummary));
        Raise(nameof(ConnectionSummary));
        Raise(nameof(ShowRenamePlaceholder));
        foreach (var input in Inputs)
        {
            input.RefreshLocalization();
        }

        foreach (var feature in Features)
        {
            feature.RefreshLocalization();
        }
    }

    /// <summary>
    /// Resubscribes only when a different instance arrives; the same instance just gets a snapshot
    /// refresh. Snapshot must be assigned before RebuildEditableCapabilities, which reads it. The
    /// long Raise list follows because most properties derive from Snapshot or _liveMonitor.
    /// </summary>
    internal void OnLiveMonitorChanged(MonitorItemViewModel monitor)
    {
        if (!ReferenceEquals(_liveMonitor, monitor))
        {
            DetachLiveMonitor();
            _liveMonitor = monitor;
            AttachLiveMonitorMetrics();
        }

        Snapshot = monitor.Snapshot;
        RebuildEditableCapabilities();
        Raise(nameof(HasBadge));
        Raise(nameof(BadgeText));
        Raise(nameof(ShowSoftwareGammaSection));
        Raise(nameof(SupportsDdcCi));
        Raise(nameof(SupportsMonitorPower));
        Raise(nameof(ReliableHdrState));
        Raise(nameof(ConfirmedSaturationPercentage));
        Raise(nameof(SupportsSoftwareGamma));
        Raise(nameof(CanRestoreSoftwareGammaBaseline));
        RestoreSoftwareGammaBaselineCommand?.RaiseCanExecuteChanged();
        Raise(nameof(SoftwareGammaDiagnostic));
        Raise(nameof(ConfirmedSoftwareGammaFactor));
        Raise(nameof(DisplayName));
        Raise(nameof(DetectedName));
        Raise(nameof(WindowsDisplayNumber));
        Raise(nameof(IsInternalDisplay));
        Raise(nameof(IsPrimary));
        Raise(nameof(MasterSummary));
        Raise(nameof(IdentitySummary));
        Raise(nameof(Manufacturer));
        Raise(nameof(Model));
        Raise(nameof(SerialNumber));
        Raise(nameof(HardwareId));
        Raise(nameof(DisplayPath));
        Raise(nameof(DeviceName));
        Raise(nameof(PositionSummary));
        Raise(nameof(ConnectionSummary));
        Raise(nameof(UsesFallbackInputs));
        Raise(nameof(ShowRenamePlaceholder));
        Raise(nameof(ShowInputSurface));
        Raise(nameof(ShowAvailableSettings));
        Raise(nameof(ShowNoDdcControls));
        Raise(nameof(HasRareFeatures));
        Raise(nameof(NeedsInputDetectionReview));
    }

    /// <summary>
    /// Only unsubscribes; _liveMonitor keeps its reference, so the live-state getters still read
    /// from it.
    /// </summary>
    internal void DetachLiveMonitor()
    {
        if (_liveMonitor is not null && _liveMonitorMetricsHandler is not null)
        {
            _liveMonitor.PropertyChanged -= _liveMonitorMetricsHandler;
        }
        _liveMonitorMetricsHandler = null;
    }

    /// <summary>
    /// Stores the delegate before subscribing so the same instance can be removed later.
    /// </summary>
    private void AttachLiveMonitorMetrics()
    {
        if (_liveMonitor is null) return;
        _liveMonitorMetricsHandler = OnLiveMonitorPropertyChanged;
        _liveMonitor.PropertyChanged += _liveMonitorMetricsHandler;
    }

    /// <summary>
    /// Clears and recreates every input editor. Corrected capabilities ignore the profile's custom
    /// inputs. Concat followed by GroupBy(...).Last() lets a custom entry override a detected one
    /// with the same code: a detected 0x0F "DisplayPort 1" plus a custom 0x0F "Laptop" yields
    /// "Laptop". Profile.InputOrder then sets the order.
    /// </summary>
    private void RebuildInputs()
    {
        Inputs.Clear();
        var customInputs = Snapshot.Capabilities.InputSourcesAreCorrected
            ? []
            : Profile.CustomInputs;
        foreach (var input in MonitorInputSourceResolver.OrderByCustom(
            Snapshot.Capabilities.InputSources.Concat(customInputs)
                .GroupBy(static input => input.Code)
                .Select(static group => group.Last()),
            Profile.InputOrder))
        {
            Inputs.Add(new InputEditorViewModel(
                input,
                !Profile.HiddenInputCodes.Contains(input.Code),
                Profile.IdleDimmingInputCodes.Contains(input.Code),
                SwitchInputAsync,
                MoveInputUp,
                MoveInputDown));
        }
    }

    /// <summary>
    /// Reconciles the existing editors against the new snapshot instead of recreating them, keeping
    /// instances and unsaved edits. Inputs and features are merged and ordered exactly as in
    /// RebuildInputs and the constructor.
    /// </summary>
    private void RebuildEditableCapabilities()
    {
        var customInputs = Snapshot.Capabilities.InputSourcesAreCorrected
            ? []
            : Profile.CustomInputs;
        var inputs = MonitorInputSourceResolver.OrderByCustom(
            Snapshot.Capabilities.InputSources.Concat(customInputs).GroupBy(input => input.Code)
                .Select(group => group.Last()), Profile.InputOrder).ToArray();
        var activeInputCodes = inputs.Select(input => input.Code).ToHashSet();
        // Walks backwards so RemoveAt does not shift the indexes still to be visited.
        for (var index = Inputs.Count - 1; index >= 0; index--)
        {
            if (!activeInputCodes.Contains(Inputs[index].Code)) Inputs.RemoveAt(index);
        }
        for (var index = 0; index < inputs.Length; index++)
        {
            var input = inputs[index];
            // Finds the editor by code; after this loop, Inputs holds the desired order, because
            // stale editors are gone and each position is fixed in turn.
            var editor = Inputs.FirstOrDefault(item => item.Code == input.Code);
            if (editor is null)
            {
                Inputs.Insert(index, new InputEditorViewModel(
                    input,
                    !Profile.HiddenInputCodes.Contains(input.Code),
                    Profile.IdleDimmingInputCodes.Contains(input.Code),
                    SwitchInputAsync,
                    MoveInputUp,
                    MoveInputDown));
                continue;
            }
            // Detected names are refreshed only for codes that have no profile custom entry, so
            // user-given names are kept.
            if (!Profile.CustomInputs.Any(custom => custom.Code == input.Code))
            {
                editor.Name = input.Name;
            }
            var currentIndex = Inputs.IndexOf(editor);
            // The earlier positions are already correct, so moving this editor to its index never
            // disturbs them.
            if (currentIndex != index) Inputs.Move(currentIndex, index);
        }

        var adjustableFeatures = Snapshot.Capabilities.AdjustableFeatures
            .Where(static feature => !string.IsNullOrWhiteSpace(feature.Name))
            .OrderBy(static feature => VcpCodeLookup.GetCodeIndex(feature.Code))
            .ToArray();
        var activeFeatureCodes = adjustableFeatures.Select(feature => feature.Code).ToHashSet();
        // Removes stale features from all three collections, since the common and rare lists hold
        // the same instances as Features.
        for (var index = Features.Count - 1; index >= 0; index--)
        {
            var feature = Features[index];
            if (!activeFeatureCodes.Contains(feature.Code))
            {
                CommonFeatures.Remove(feature);
                RareFeatures.Remove(feature);
                Features.RemoveAt(index);
            }
        }
        for (var index = 0; index < adjustableFeatures.Length; index++)
        {
            var capability = adjustableFeatures[index];
            var editor = Features.FirstOrDefault(item => item.Code == capability.Code);
            if (editor is null)
            {
                // New editors are sorted into common or rare the same way as in the constructor;
                // existing editors stay in whichever list they are already in.
                editor = new FeatureToggleViewModel(
                    capability,
                    Profile.EnabledFeatureCodes.Contains(capability.Code));
                Features.Insert(index, editor);
                if (editor.IsRare && !editor.IsEnabled) RareFeatures.Add(editor);
                else CommonFeatures.Add(editor);
                continue;
            }
            // Existing editors are updated in place, keeping their enabled state and bindings.
            editor.UpdateFromFeature(capability);
            var currentIndex = Features.IndexOf(editor);
            if (currentIndex != index) Features.Move(currentIndex, index);
        }
    }

    /// <summary>
    /// Copies every local edit and the current identity into Profile. HardwareStableId is filled
    /// only when it is unset and the snapshot has no reassociation key; otherwise it stays null.
    /// </summary>
    public void SyncToProfile()
    {
        if (Profile.HardwareStableId is null)
        {
            Profile.HardwareStableId = Snapshot.Identity.ReassociationKey is null
                ? Snapshot.Identity.StableId
                : Profile.HardwareStableId;
        }
        Profile.CustomName = CustomName;
        Profile.ReassociationKey = ReassociationKey;
        Profile.LastKnownDisplayPath = Snapshot.Identity.DisplayPath;
        Profile.LastKnownDeviceName = Snapshot.Identity.DeviceName;
        Profile.Manufacturer = Snapshot.Identity.Manufacturer;
        Profile.ProductCode = Snapshot.Identity.ProductCode;
        Profile.SerialNumber = Snapshot.Identity.SerialNumber;
        // Byte 0x10 is always appended, so it stays enabled whatever the toggles say; Distinct
        // drops the duplicate if it was already enabled.
        Profile.EnabledFeatureCodes = Features
            .Where(static feature => feature.IsEnabled)
            .Select(static feature => feature.Code)
            .Append((byte)0x10)
            .Distinct()
            .ToList();
        // Clamps the scheduled brightness so any value above 100 is stored as 100.
        Profile.ScheduledBrightness = Math.Min(Profile.ScheduledBrightness, 100);
        // The stable ID is rebuilt when a reassociation key is set or the profile has none yet. It
        // uses the identity fields copied from the snapshot just above.
        if (!string.IsNullOrWhiteSpace(ReassociationKey) || string.IsNullOrWhiteSpace(Profile.StableId))
        {
            Profile.StableId = MonitorIdentityBuilder.BuildStableId(
                Profile.Manufacturer,
                Profile.ProductCode,
                Profile.SerialNumber,
                Profile.LastKnownDisplayPath,
                Profile.LastKnownDeviceName,
                ReassociationKey);
        }
        // Every current input, detected or user-added, is saved as a custom input, except when the
        // snapshot's sources are corrected, which stores an empty list.
        Profile.CustomInputs = BuildCustomInputs(
            Snapshot,
            Inputs.Select(static input => new InputSource(input.Code, input.Name, true)));
        Profile.HiddenInputCodes = Inputs.Where(static input => !input.IsShownInMainWindow).Select(static input => input.Code).ToList();
        Profile.IdleDimmingInputCodes = Inputs
            .Where(static input => input.IsIdleDimmingAllowed)
            .Select(static input => input.Code)
            .ToList();
        // Saves the order as currently displayed, which the next rebuild passes to OrderByCustom.
        Profile.InputOrder = Inputs.Select(static input => input.Code).ToList();
    }

    private void MoveInputUp(InputEditorViewModel input) => MoveInput(input, -1);
    private void MoveInputDown(InputEditorViewModel input) => MoveInput(input, 1);

    /// <summary>
    /// Ignores an editor not in the list (index -1) and any move past either end: moving the first
    /// item up gives target -1 and nothing happens.
    /// </summary>
    private void MoveInput(InputEditorViewModel input, int delta)
    {
        var index = Inputs.IndexOf(input);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= Inputs.Count) return;
        Inputs.Move(index, target);
    }

    /// <summary>
    /// Every add, remove or move recomputes the first and last flags for all items, so each editor
    /// knows whether it can move up or down.
    /// </summary>
    private void OnInputsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        UpdateInputMoveLimits();

    private void UpdateInputMoveLimits()
    {
        for (var index = 0; index < Inputs.Count; index++)
        {
            Inputs[index].UpdateMoveState(index > 0, index < Inputs.Count - 1);
        }
    }

    /// <summary>
    /// Shared with other callers so corrected capabilities always result in no stored custom
    /// inputs.
    /// </summary>
    internal static List<InputSource> BuildCustomInputs(
        MonitorSnapshot snapshot,
        IEnumerable<InputSource> inputs) =>
        snapshot.Capabilities.InputSourcesAreCorrected
            ? []
            : inputs.ToList();

    private void AddInput()
    {
        // Trims, then removes every "0x" case-insensitively, so "0x1F", "1f" and " 0X1f " all give
        // 0x1F. Anything outside 00 to FF fails the byte parse and shows a status message.
        var normalizedCode = NewInputCode.Trim().Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (!byte.TryParse(normalizedCode, NumberStyles.HexNumber, null, out var code))
        {
            _setStatus(Strings.EnterValidHexCode);
            return;
        }

        // An existing code is only renamed. A new one is added as visible with idle dimming off.
        // Neither touches Profile until SyncToProfile.
        var existing = Inputs.FirstOrDefault(input => input.Code == code);
        if (existing is not null)
        {
            existing.Name = NewInputName;
        }
        else
        {
            Inputs.Add(new InputEditorViewModel(new InputSource(code, NewInputName, true), true, false, SwitchInputAsync, MoveInputUp, MoveInputDown));
        }
    }

    /// <summary>
    /// Clears the input customisations in the profile immediately and rebuilds from the detected
    /// sources. IdleDimmingInputCodes is not cleared, so those flags carry over to the rebuilt
    /// editors.
    /// </summary>
    private void ResetInputs()
    {
        Profile.CustomInputs = [];
        Profile.HiddenInputCodes = [];
        Profile.InputOrder = [];
        Profile.RejectedInputSuggestions = [];
        RebuildInputs();
        Raise(nameof(InputDiscoveryMessage));
    }

    /// <summary>
    /// Posts a status before and the service's result message after. The live monitor records the
    /// new input only when the switch succeeds.
    /// </summary>
    private async Task SwitchInputAsync(InputEditorViewModel input)
    {
        _setStatus(Strings.SwitchingToInput(input.Name));
        var result = await _control.SetInputAsync(Id, input.Code);
        if (result.Status == MonitorOperationStatus.Success)
        {
            _liveMonitor?.ApplyConfirmedInput(input.Code);
        }
        _setStatus(result.Message);
    }

    /// <summary>
    /// Adds or renames like AddInput, and also forgets any rejected suggestion for this code. The
    /// discovery message is re-raised only if something was actually removed.
    /// </summary>
    internal void UpsertInput(byte code, string name)
    {
        var existing = Inputs.FirstOrDefault(input => input.Code == code);
        if (existing is not null)
        {
            existing.Name = name;
        }
        else
        {
            Inputs.Add(new InputEditorViewModel(
                new InputSource(code, name, true),
                true,
                false,
                SwitchInputAsync,
                MoveInputUp,
                MoveInputDown));
        }

        if (Profile.RejectedInputSuggestions.RemoveAll(
            item => item.Code == code) > 0)
        {
            Raise(nameof(InputDiscoveryMessage));
        }
    }

    /// <summary>
    /// Records the code and name as a rejected suggestion, at most once per pair. When
    /// keepCandidate is false, the editor with that code is removed as well.
    /// </summary>
    internal void ApplyInputSuggestion(
        byte code,
        string suggestedName,
        bool keepCandidate)
    {
        if (!keepCandidate)
        {
            var candidate = Inputs.FirstOrDefault(input => input.Code == code);
            if (candidate is not null)
            {
                Inputs.Remove(candidate);
            }
        }

        if (!Profile.RejectedInputSuggestions.Any(item =>
                item.Code == code && item.SuggestedName == suggestedName))
        {
            Profile.RejectedInputSuggestions.Add(
                new RejectedInputSuggestion(code, suggestedName));
        }

        Raise(nameof(InputDiscoveryMessage));
    }

    private static bool TryParseTime(string value, out TimeOnly time) =>
        TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    /// <summary>
    /// Default wizard opener, used when the constructor gets no openWizard callback.
    /// </summary>
    private void ShowInputWizard(MonitorEditorViewModel editor) =>
        InputWizardWindow.Show(editor, _liveMonitor, _control, _setStatus);

    private void OpenInputWizard() => _openInputWizard(this);

    /// <summary>
    /// A null property name means every property changed. Only the software-gamma properties are
    /// forwarded; other live changes arrive through OnLiveMonitorChanged.
    /// </summary>
    private void OnLiveMonitorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null
            or nameof(MonitorItemViewModel.SupportsSoftwareGamma)
            or nameof(MonitorItemViewModel.CanRestoreSoftwareGammaBaseline)
            or nameof(MonitorItemViewModel.SoftwareGammaDiagnostic)
            or nameof(MonitorItemViewModel.ConfirmedSoftwareGammaFactor))
        {
            Raise(nameof(SupportsSoftwareGamma));
            Raise(nameof(CanRestoreSoftwareGammaBaseline));
            // The null check is needed because the constructor subscribes this handler before the
            // command is assigned.
            RestoreSoftwareGammaBaselineCommand?.RaiseCanExecuteChanged();
            Raise(nameof(SoftwareGammaDiagnostic));
            Raise(nameof(ConfirmedSoftwareGammaFactor));
        }
    }
}
