/*
 * Backs one monitor's row in the UI by wrapping a MonitorSnapshot and exposing bindable state for
 * brightness, input source, power, HDR, display scale, refresh rate, resolution, per-feature
 * sliders and two color sliders. User edits arrive through property setters, which are gated by
 * arm flags and by _isInitializingBrightness. Brightness and input go through two queues, while
 * scale, refresh rate, resolution, power and HDR are sent straight to the injected services;
 * results patch the snapshot and are reported through the status callback. ApplySnapshot takes in
 * snapshots produced elsewhere and rebuilds option lists without echoing writes back to the
 * monitor. The HDR, GPU-color and software-gamma probes each pair a cancellation source with a
 * sequence number, so only the newest probe may publish its result; Dispose invalidates all three.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

/// <summary>
/// The explicit ISliderInteractionTarget members forward to the brightness arm, begin and end
/// calls, so a slider behavior can bracket a drag without knowing this class.
/// </summary>
public sealed class MonitorItemViewModel : ObservableObject, IDisposable, PrideRen.App.Behaviors.ISliderInteractionTarget
{
    private readonly IMonitorControlService _control;
    private readonly IDisplayScaleService _displayScale;
    private readonly IDisplayRefreshRateService _refreshRate;
    private readonly IDisplayResolutionService _resolution;
    private readonly IHdrService _hdr;
    private readonly IGpuColorProvider? _gpuColor;
    private readonly ISoftwareGammaProvider? _softwareGamma;
    private MonitorProfile? _profile;
    private readonly Action<string> _status;
    private readonly ILocalLog? _log;
    private readonly Func<string, uint, Task>? _brightnessApplied;
    /// <summary>
    /// Codes whose continuous features get a slider. The default set holds only the brightness
    /// code, which IncludeAdjustableFeature always skips, so with no profile no extra feature
    /// sliders are built.
    /// </summary>
    private HashSet<byte> _enabledFeatureCodes;
    /// <summary>
    /// Brightness values are handed to this queue, whose worker is ApplyBrightnessAsync; its Failed
    /// and BecameIdle events drive the status text and the read-back after an unconfirmed write.
    /// </summary>
    private readonly LatestValueQueue<uint> _brightnessQueue;
    private readonly LatestValueQueue<byte> _inputQueue;
    private double _brightness;
    /// <summary>
    /// Set after each brightness write to whether the service did not apply it.
    /// HandleBrightnessQueueIdle reads it to decide whether to read the real value back from the
    /// monitor.
    /// </summary>
    private bool _brightnessMayReturnUnconfirmed;
    /// <summary>
    /// Bumped on every user brightness write and on ForceBrightnessValue. RestoreBrightnessAsync
    /// captures it before its read and drops the result if it has moved, so a newer write always
    /// wins over an older read-back.
    /// </summary>
    private int _brightnessWriteGeneration;
    /// <summary>
    /// Although named for brightness, this flag is checked by the brightness, display-scale,
    /// refresh-rate and resolution setters. Code raises it while assigning values itself so that
    /// binding round-trips do not start writes.
    /// </summary>
    private bool _isInitializingBrightness;
    /// <summary>
    /// Each arm flag stays false until the view calls the matching Arm method, so values pushed by
    /// bindings while the view is first set up cannot trigger a write.
    /// </summary>
    private bool _isBrightnessInputArmed;
    private bool _isBrightnessInputInProgress;
    private bool _isDisplayScaleInputArmed;
    private bool _isApplyingDisplayScale;
    private bool _isRefreshRateInputArmed;
    private bool _isApplyingRefreshRate;
    private RefreshRateOption? _selectedRefreshRate;
    private bool _isResolutionInputArmed;
    private bool _isApplyingResolution;
    private ResolutionOption? _selectedResolution;
    /// <summary>
    /// Incremented on every confirmed input switch. ApplySnapshot compares a caller-supplied
    /// generation against it and keeps the current input when the snapshot was taken before the
    /// latest confirmed switch.
    /// </summary>
    private int _inputGeneration;
    /// <summary>
    /// The input code queued by the last click, used only to mark that button as pending while
    /// IsApplyingInput is true; cleared when the input queue goes idle.
    /// </summary>
    private byte? _pendingInput;
    /// <summary>
    /// Current input with its source; only a confirmed state contributes a value to
    /// ActiveInputValue and to Snapshot.CurrentInput.
    /// </summary>
    private InputState _inputState = InputState.None;
    private bool _isChillActive;
    private bool _isPowerOn = true;
    private bool _isApplyingBrightness;
    private bool _isApplyingInput;
    private bool _saturationVisible;
    private AutomationIndicator? _scheduleRule;
    private DisplayScaleOption? _selectedDisplayScale;
    private HdrState? _hdr_state;
    private bool _isApplyingHdr;
    /// <summary>
    /// Each probe (HDR support, saturation, software gamma) owns a cancellation source and a
    /// sequence number. A probe publishes only if its token is uncancelled and its sequence still
    /// equals the field, which guards against an older probe finishing after a newer one started.
    /// </summary>
    private CancellationTokenSource? _support_c_t_s;
    private int _support_sequence;
    private CancellationTokenSource? _saturation_c_t_s;
    private int _saturation_sequence;
    private SaturationSliderViewModel? _saturation;
    private SoftwareGammaSliderViewModel? _softwareGammaSlider;
    private bool _softwareGammaVisible;
    private SoftwareGammaCapability? _softwareGammaCapability;
    private bool _isApplyingSoftwareGammaBaseline;
    private CancellationTokenSource? _softwareGammaC_T_S;
    private int _softwareGammaSequence;
    private PropertyChangedEventHandler? _softwareGammaSliderPropertyChanged;
    /// <summary>
    /// Latest probe tasks, exposed through the Get...ProbeTask methods so callers can await the
    /// current probe; they start completed so awaiting before any probe returns at once.
    /// </summary>
    private Task _supportProbe = Task.CompletedTask;
    private Task _saturationProbe = Task.CompletedTask;
    private string _softwareGammaDiagnostic = Localizer.Get("control.virtual.diagnostic.unsupported");
    private Task _softwareGammaProbe = Task.CompletedTask;
    private MonitorSnapshot? _snapshot;
    /// <summary>
    /// The backing field is assigned first in the constructor, so the null-forgiving getter holds
    /// for the object's lifetime; the setter replaces the whole record, as the with-expressions
    /// below do.
    /// </summary>
    public MonitorSnapshot Snapshot { get { return _snapshot!; } private set { _snapshot = value; } }
    public string Id => Snapshot.Identity.StableId;
    private string _displayName = string.Empty;
    public string Name => _displayName;
    /// <summary>
    /// Trim drops the trailing space when the product code is empty, for example "ABC" and "" give
    /// "ABC ·".
    /// </summary>
    public string TechnicalSummary => (Snapshot.Identity.Manufacturer + " · " + Snapshot.Identity.ProductCode).Trim();
    public string PositionSummary
    {
        get
        {
            if (Snapshot.Bounds is null)
                return string.Empty;

            // Example: bounds at (1920, 0) with a 59.94 Hz rate end with " · 59.94Hz"; with no
            // bounds the summary is empty.
            return $"Pos: ({Snapshot.Bounds.Left}, {Snapshot.Bounds.Top}) · {MonitorGeometry.FormatActiveResolution(Snapshot)}{FormatRefresh(Snapshot.RefreshRateHertz)}";
        }
    }
    public bool SupportsBrightness => Snapshot.Capabilities.SupportsBrightness;
    /// <summary>
    /// Chill mode blocks adjustment even on capable monitors; the Brightness setter checks the same
    /// flag, so a blocked slider cannot write.
    /// </summary>
    public bool CanAdjustBrightness => SupportsBrightness && !_isChillActive;
    private bool _focusActive;
    private bool _isFocusedDisplay;
    public bool IsFocusActive => _focusActive;
    public bool IsFocusedDisplay => _focusActive && _isFocusedDisplay;
    /// <summary>
    /// A display is dimmed only while focus mode is on, it is not the pinned display, and it can
    /// actually take brightness and is powered on.
    /// </summary>
    public bool IsDimmedByFocus => _focusActive && !_isFocusedDisplay && SupportsBrightness && IsPowerOn;

    public string FocusPinToolTip => IsFocusedDisplay ? Localizer.Get("display.focus.unpin") : Localizer.Get("display.focus.pin");
    public bool ShowBrightness => SupportsBrightness;
    public bool IsPrimary => Snapshot.IsPrimary;
    public bool CanSetPrimary => !IsPrimary;
    public string PrimaryDisplayLabel => Localizer.Get(IsPrimary ? "display.primary" : "display.setPrimary");
    public string WindowsDisplayNumber => ParseWindowsDisplayNumber(Snapshot.Identity.DeviceName);
    public bool IsInternalDisplay => Snapshot.IsInternalDisplay;
    public string InternalDisplayHint => Localizer.Get("display.internal.hint");
    /// <summary>
    /// Counts as supporting input when the capability says so or when any input is listed, for
    /// example from the profile's custom inputs, even if the monitor did not report the capability.
    /// </summary>
    public bool SupportsInput => Snapshot.Capabilities.SupportsInputSource || Inputs.Count > 0;
    public bool ShowInputSection => !IsInternalDisplay || Inputs.Count > 0;
    /// <summary>
    /// Power control needs an external display that answers DDC/CI; internal panels never get the
    /// power button.
    /// </summary>
    public bool SupportsPower => !IsInternalDisplay && Snapshot.Capabilities.SupportsDdcCi;
    private bool _canDisableInWindows;
    public bool CanDisableInWindows
    {
        get => _canDisableInWindows;
        private set
        {
            // Dependent KVM properties are raised only when the value really changed, because Set
            // returns false for an equal value.
            if (!Set(ref _canDisableInWindows, value))
                return;
            Raise(nameof(CanSendToOtherPc));
            Raise(nameof(KvmSendToolTip));
        }
    }
    public string DisableInWindowsLabel => Localizer.GetString(StringKeys.MainWindow_DisableInWindows);

    private readonly ObservableCollection<InputSource> _kvmTargetInputs = new();
    public ObservableCollection<InputSource> KvmTargetInputs => _kvmTargetInputs;
    /// <summary>
    /// Sending to another PC needs Windows topology control, input support and at least one input
    /// other than the active one.
    /// </summary>
    public bool CanSendToOtherPc => CanDisableInWindows && SupportsInput && KvmTargetInputs.Count > 0;
    /// <summary>
    /// Exactly one target is named in the tooltip; zero or several targets fall back to the
    /// ambiguous text, so index 0 is only read when the count is one.
    /// </summary>
    public string KvmSendToolTip => KvmTargetInputs.Count == 1
        ? Localizer.Get("monitor.kvm.tooltip", KvmTargetInputs[0].Name) : Localizer.Get("monitor.kvm.ambiguous.tooltip");

    public bool IsPowerOn
    {
        get => _isPowerOn;
        private set
        {
            if (!Set(ref _isPowerOn, value))
                return;
            Raise(nameof(PowerButtonLabel));
            Raise(nameof(PowerButtonToolTip));
        }
    }

    public string PowerButtonLabel => Localizer.Get(IsPowerOn ? "control.power.off" : "control.power.on");
    public string PowerButtonToolTip => IsPowerOn ? Localizer.Get("monitor.off.tooltip") : Localizer.Get("monitor.on.tooltip");
    /// <summary>
    /// Needs both scale state in the snapshot and at least one option, so an empty
    /// AvailablePercentages list hides the control.
    /// </summary>
    public bool SupportsDisplayScale
        => Snapshot.DisplayScale is not null && DisplayScaleOptions.Count > 0;

    private readonly ObservableCollection<InputSource> _inputs;
    public bool SupportsSaturation => _saturationVisible;
    public SaturationSliderViewModel? Saturation => _saturation;
    public bool SupportsSoftwareGamma => _softwareGammaVisible;
    public SoftwareGammaSliderViewModel? SoftwareGamma => _softwareGammaSlider;
    /// <summary>
    /// Reports null while the software-gamma probe or baseline restore is in progress, so consumers
    /// never see a factor from a slider that is about to be replaced.
    /// </summary>
    public double? ConfirmedSoftwareGammaFactor
        => _isApplyingSoftwareGammaBaseline ? null : _softwareGammaSlider?.ConfirmedFactor;
    public string SoftwareGammaDiagnostic => _softwareGammaDiagnostic;
    public bool CanRestoreSoftwareGammaBaseline
        => !_isApplyingSoftwareGammaBaseline
        && (_softwareGammaCapability?.CanRestoreBaseline ?? false);
    private readonly ObservableCollection<DisplayScaleOption> _displayScaleOptions = new();
    public ObservableCollection<DisplayScaleOption> DisplayScaleOptions => _displayScaleOptions;
    public bool IsApplyingDisplayScale
    {
        get => _isApplyingDisplayScale;
        private set => Set(ref _isApplyingDisplayScale, value);
    }
    public DisplayScaleOption? SelectedDisplayScale
    {
        get => _selectedDisplayScale;
        set
        {
            // Set runs first so the binding keeps the new selection even when no write follows;
            // the write starts only when the selection changed, code is not assigning it, the view
            // has armed the control and options exist.
            if (!Set(ref _selectedDisplayScale, value) || _isInitializingBrightness || !_isDisplayScaleInputArmed || value is null || !SupportsDisplayScale)
                return;
            // Fired without awaiting; ApplyDisplayScaleAsync reports the result itself and puts
            // the old selection back when the write is not applied.
            _ = ApplyDisplayScaleAsync(value.Percentage);
        }
    }

    /// <summary>
    /// Stays false until an HDR probe completes for the current route, and is reset when
    /// ApplySnapshot sees a route change.
    /// </summary>
    public bool SupportsHdr => _hdr_state?.IsSupported == true;
    public HdrState? ReliableHdrState => _hdr_state;
    public bool IsHdrEnabled => _hdr_state?.IsEnabled == true;
    public bool IsApplyingHdr
    {
        get => _isApplyingHdr;
        private set => Set(ref _isApplyingHdr, value);
    }
    public string HdrButtonLabel => Localizer.Get(IsHdrEnabled ? "hdr.off" : "hdr.on");
    public AsyncRelayCommand ToggleHdrCommand { get; }
    public bool SupportsRefreshRate => Snapshot.RefreshRates is not null && RefreshRateOptions.Count > 0;
    private readonly ObservableCollection<RefreshRateOption> _refreshRateOptions = new();
    public ObservableCollection<RefreshRateOption> RefreshRateOptions => _refreshRateOptions;
    public bool IsApplyingRefreshRate
    {
        get => _isApplyingRefreshRate;
        private set => Set(ref _isApplyingRefreshRate, value);
    }
    public RefreshRateOption? SelectedRefreshRate
    {
        get => _selectedRefreshRate;
        set
        {
            if (!Set(ref _selectedRefreshRate, value) || _isInitializingBrightness || !_isRefreshRateInputArmed || value is null || !SupportsRefreshRate)
                return;
            _ = ApplyRefreshRateAsync(value.Hertz);
        }
    }

    public bool SupportsResolution => Snapshot.Resolution is not null && ResolutionOptions.Count > 0;
    private readonly ObservableCollection<ResolutionOption> _resolutionOptions = new();
    public ObservableCollection<ResolutionOption> ResolutionOptions => _resolutionOptions;
    public bool IsApplyingResolution
    {
        get => _isApplyingResolution;
        private set => Set(ref _isApplyingResolution, value);
    }
    public ResolutionOption? SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (!Set(ref _selectedResolution, value) || _isInitializingBrightness || !_isResolutionInputArmed || value is null || !SupportsResolution)
                return;
            _ = ApplyResolutionAsync(value.Width, value.Height);
        }
    }
    public bool InputMayNeedWake => !Snapshot.Capabilities.SupportsInputSource;
    public bool UsesFallbackInputs => Snapshot.Capabilities.InputSourcesAreFallback;
    /// <summary>
    /// Priority order: an offline-looking monitor with listed inputs gets the wake hint, then
    /// fallback inputs get their hint, then an empty list, then the normal hint. Example: no input
    /// capability and three inputs gives the offline hint even if they are fallback.
    /// </summary>
    public string InputSourceHint => InputMayNeedWake && Inputs.Count > 0
        ? Localizer.Get("monitor.input.offline.hint")
        : UsesFallbackInputs ? Localizer.Get("monitor.input.fallback.hint")
            : Inputs.Count == 0 ? Localizer.Get("monitor.input.empty.hint") : Localizer.Get("monitor.input.hint");
    public bool IsApplyingBrightness
    {
        get => _isApplyingBrightness;
        private set => Set(ref _isApplyingBrightness, value);
    }

    public bool IsApplyingInput
    {
        get => _isApplyingInput;
        private set => Set(ref _isApplyingInput, value);
    }
    internal int InputGeneration => _inputGeneration;
    private byte? ActiveInputValue => _inputState.IsConfirmed ? _inputState.Value : null;
    internal byte? ConfirmedInputValue => ActiveInputValue;
    public string BrightnessCaption => !IsApplyingBrightness
        ? $"{Brightness:0} %"
        : $"{Brightness:0} % · {Localizer.Get("monitor.brightness.applying")}";
    public bool ShowScheduleIndicator => _scheduleRule is not null;
    /// <summary>A brightness schedule's layer drives this monitor (the flyout's group pill).</summary>
    public bool IsGrouped => ShowScheduleIndicator;

    /// <summary>
    /// Global rules use the paused text and others the active text; both take the rule's end time
    /// as their argument.
    /// </summary>
    public string ScheduleIndicatorTooltip => _scheduleRule is not null
        ? Localizer.Get(_scheduleRule.IsGlobal ? "schedule.paused.tooltip" : "schedule.active.tooltip", _scheduleRule.EndTime)
        : string.Empty;

    /// <summary>
    /// Internal panels show nothing only when Windows drives a supported brightness; external
    /// monitors show nothing only when DDC/CI works. Otherwise the capability diagnostic is shown,
    /// or a generic unsupported text when that is null.
    /// </summary>
    public string SupportMessage
    {
        get
        {
            if (Snapshot.IsInternalDisplay)
                return Snapshot.BrightnessBackend == MonitorBrightnessBackend.Windows && Snapshot.Capabilities.SupportsBrightness
                    ? string.Empty
                    : Snapshot.Capabilities.Diagnostic ?? Localizer.Get("monitor.external.unsupported.detail");

            if (!Snapshot.Capabilities.SupportsDdcCi)
                return Snapshot.Capabilities.Diagnostic ?? Localizer.Get("monitor.external.unsupported.detail");

            return string.Empty;
        }
    }

    public ObservableCollection<InputSource> Inputs => _inputs;
    private readonly ObservableCollection<InputSourceButtonViewModel> _inputButtons = new();
    public ObservableCollection<InputSourceButtonViewModel> InputButtons => _inputButtons;
    private readonly ObservableCollection<FeatureSliderViewModel> _featureSliders = new();
    public ObservableCollection<FeatureSliderViewModel> FeatureSliders => _featureSliders;
    public AsyncRelayCommand TogglePowerCommand { get; }

    // Formatter for the refresh-rate label — drops the decimals when
    // the value is (nearly) whole ("75Hz") and keeps them when it isn't.
    private static string FormatRefresh(double? hertz)
    {
        // Examples: 74.98 rounds to 75 and differs by 0.02 (< 0.05), giving " · 75Hz"; 59.94
        // rounds to 60 and differs by 0.06, giving " · 59.94Hz". Null, zero and negative values
        // give an empty string.
        if (hertz is null || hertz <= 0) return string.Empty;
        double rounded = Math.Round(hertz.Value);
        return Math.Abs(hertz.Value - rounded) < 0.05
            ? $" · {rounded:0}Hz"
            : $" · {hertz.Value:0.##}Hz";
    }

    /// <summary>
    /// Called after a language change: the name is resolved again (it may come from localized text
    /// or the profile), every localized property is raised, and options and input buttons raise
    /// their own text.
    /// </summary>
    public void RefreshLocalization()
    {
        Set(ref _displayName, Adapters.DisplayNameResolver.GetDisplayName(Snapshot, _profile?.CustomName), nameof(Name));
        Raise(nameof(PrimaryDisplayLabel));
        Raise(nameof(InternalDisplayHint));
        Raise(nameof(PowerButtonLabel));
        Raise(nameof(PowerButtonToolTip));
        Raise(nameof(KvmSendToolTip));
        Raise(nameof(DisableInWindowsLabel));
        Raise("FocusPinToolTip");
        Raise(nameof(InputSourceHint));
        Raise(nameof(BrightnessCaption));
        Raise(nameof(SupportMessage));
        Raise(nameof(ScheduleIndicatorTooltip));
        Raise(nameof(HdrButtonLabel));
        RefreshSoftwareGammaDiagnosticText();
        foreach (DisplayScaleOption option in DisplayScaleOptions)
            option.RaiseTextChanged();
        foreach (InputSourceButtonViewModel input in InputButtons)
            input.RaiseDisplayChanged();
    }

    /// <summary>
    /// The indicator and the IsGrouped pill both derive from this rule being non-null.
    /// </summary>
    internal void SetSchedule(AutomationIndicator? schedule)
    {
        _scheduleRule = schedule;
        Raise(nameof(ShowScheduleIndicator));
        Raise(nameof(ScheduleIndicatorTooltip));
    }

    public double Brightness
    {
        get => _brightness;
        set
        {
            // Chill mode and the arm flag are checked before Set, so a blocked change leaves
            // _brightness untouched. The init and support checks come after Set, so programmatic
            // values are stored but never written.
            if (_isChillActive || !_isBrightnessInputArmed || !Set(ref _brightness, value) || _isInitializingBrightness || !SupportsBrightness)
                return;

            // Bumping the generation before queuing invalidates any read-back already in flight,
            // so it cannot overwrite this newer value.
            _brightnessWriteGeneration++;
            IsApplyingBrightness = true;
            Raise(nameof(BrightnessCaption));
            // The slider's double is rounded for the device, for example 42.6 is sent as 43.
            _brightnessQueue.Enqueue((uint)Math.Round(value));
        }
    }

    public void ArmBrightnessInput() => _isBrightnessInputArmed = true;

    /// <summary>
    /// Repeated calls during one drag open only one queue sequence; EndBrightnessInput closes it
    /// once. Arming happens here too, so a drag works even if ArmInput was never called.
    /// </summary>
    public void BeginBrightnessInput()
    {
        ArmBrightnessInput();
        if (_isBrightnessInputInProgress)
            return;

        _isBrightnessInputInProgress = true;
        _brightnessQueue.BeginSequence();
    }

    public void EndBrightnessInput()
    {
        if (!_isBrightnessInputInProgress)
            return;

        _isBrightnessInputInProgress = false;
        _brightnessQueue.EndSequence();
    }

    void PrideRen.App.Behaviors.ISliderInteractionTarget.ArmInput() => ArmBrightnessInput();
    void PrideRen.App.Behaviors.ISliderInteractionTarget.BeginInput() => BeginBrightnessInput();
    void PrideRen.App.Behaviors.ISliderInteractionTarget.EndInput() => EndBrightnessInput();

    /// <summary>
    /// Optional providers may be null: without gpuColor or softwareGamma the matching sliders are
    /// never probed or shown, and brightnessApplied is only called after an applied write.
    /// </summary>
    public MonitorItemViewModel(
        MonitorSnapshot snapshot,
        MonitorProfile? profile,
        IMonitorControlService control,
        IDisplayScaleService displayScale,
        IDisplayRefreshRateService refreshRate,
        IDisplayResolutionService resolution,
        IHdrService hdr,
        Action<string> status,
        Func<string, uint, Task>? brightnessApplied = null,
        IGpuColorProvider? gpuColor = null,
        ILocalLog? log = null,
        bool chillActive = false,
        ISoftwareGammaProvider? softwareGamma = null)
    {
        Snapshot = snapshot;
        _control = control;
        _displayScale = displayScale;
        _refreshRate = refreshRate;
        _resolution = resolution;
        _hdr = hdr;
        _gpuColor = gpuColor;
        _softwareGamma = softwareGamma;
        _status = status;
        _log = log;
        _isChillActive = chillActive;
        _brightnessApplied = brightnessApplied;
        _brightnessQueue = new LatestValueQueue<uint>(ApplyBrightnessAsync);
        _brightnessQueue.Failed += HandleBrightnessQueueFailure;
        _brightnessQueue.BecameIdle += HandleBrightnessQueueIdle;
        _inputQueue = new LatestValueQueue<byte>(ApplyInputAsync);
        _inputQueue.Failed += HandleInputQueueFailure;
        _inputQueue.BecameIdle += HandleInputQueueIdle;
        TogglePowerCommand = new AsyncRelayCommand(TogglePowerAsync, CanTogglePower);
        // Tie CanExecute to `SupportsHdr` so the button follows the probed state.
        ToggleHdrCommand = new AsyncRelayCommand(ToggleHdrAsync, CanToggleHdr);
        _displayName = Adapters.DisplayNameResolver.GetDisplayName(snapshot, profile?.CustomName);
        _enabledFeatureCodes = (profile?.EnabledFeatureCodes ?? [0x10]).ToHashSet();
        _profile = profile;

        _inputs = new();

        // All initial selection building happens inside this window so that option setters and the
        // brightness value cannot start writes; brightness defaults to 50 when the snapshot has no
        // reading.
        _isInitializingBrightness = true;
        _brightness = snapshot.Brightness ?? 50;
        // The input state is applied before the buttons are built, since RefreshInputButtons marks
        // the active button from ActiveInputValue.
        ApplyInputState(MonitorInputSourceResolver.ResolveInputState(InputState.None, snapshot));
        RebuildInputState(snapshot);
        RefreshDisplayScaleState(snapshot);
        RefreshRefreshRateState(snapshot);
        RebuildResolutionOptions(snapshot);
        RebuildFeatureSliders();
        RefreshInputButtons();
        _isInitializingBrightness = false;

        // Probes start after the synchronous state is complete because they read Snapshot; the HDR
        // probe always runs, the color probes only when their provider exists.
        if (_gpuColor is not null)
            RefreshSaturation();
        if (_softwareGamma is not null)
            RefreshSoftwareGamma();
        RefreshSupportMessage();
    }

    /// <summary>
    /// Only the Active availability enables disabling the display in Windows; any other value
    /// disables it and, through the setter, the KVM send.
    /// </summary>
    public void SetWindowsTopologyAvailability(WindowsDisplayTopologyAvailability availability)
        => CanDisableInWindows = availability == WindowsDisplayTopologyAvailability.Active;

    /// <summary>
    /// Despite its name this refreshes HDR support: it cancels the previous HDR probe, takes a new
    /// sequence number and stores the new probe task.
    /// </summary>
    private void RefreshSupportMessage()
    {
        _support_c_t_s?.Cancel();
        _support_c_t_s?.Dispose();
        _support_c_t_s = new CancellationTokenSource();
        int sequence = Interlocked.Increment(ref _support_sequence);
        _supportProbe = RefreshSupportMessageAsync(Snapshot, sequence, _support_c_t_s.Token);
    }

    private async Task RefreshSupportMessageAsync(MonitorSnapshot snapshot, int sequence, CancellationToken cancellationToken)
    {
        try
        {
            HdrState state = await _hdr.ProbeAsync(snapshot, cancellationToken);
            // Both checks are needed: cancellation covers Dispose and newer probes, the sequence
            // covers a probe that ended before its token was cancelled.
            if (cancellationToken.IsCancellationRequested || sequence != Volatile.Read(ref _support_sequence))
                return;
            _hdr_state = state;
            Raise(nameof(SupportsHdr));
            Raise(nameof(ReliableHdrState));
            Raise(nameof(IsHdrEnabled));
            Raise(nameof(HdrButtonLabel));
            // The HDR command's CanExecute reads SupportsHdr, so it must be re-queried after the
            // state changes.
            ToggleHdrCommand.RaiseCanExecuteChanged();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer probe owns this monitor's HDR state.
        }
    }

    internal Task GetHdrProbeTask() => _supportProbe;

    /// <summary>
    /// The new token source is stored before the old one is cancelled, and the current slider is
    /// hidden and disposed at once, so no stale slider stays bound while the probe runs.
    /// </summary>
    private void RefreshSaturation()
    {
        MonitorSnapshot snapshot = Snapshot;
        int sequence = Interlocked.Increment(ref _saturation_sequence);
        CancellationTokenSource replacement = new();
        CancellationTokenSource? previousTokenSource = _saturation_c_t_s;
        _saturation_c_t_s = replacement;
        previousTokenSource?.Cancel();
        previousTokenSource?.Dispose();
        SaturationSliderViewModel? oldSlider = _saturation;
        _saturation = null;
        _saturationVisible = false;
        oldSlider?.Dispose();
        Raise(nameof(Saturation));
        Raise(nameof(SupportsSaturation));
        _saturationProbe = RefreshSaturationAsync(snapshot, sequence, replacement.Token);
    }

    private async Task RefreshSaturationAsync(
        MonitorSnapshot snapshot,
        int sequence,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only reached when _gpuColor is non-null, because RefreshSaturation is only called
            // under that condition.
            GpuColorCapability capability = await _gpuColor!.ProbeAsync(snapshot, cancellationToken);
            if (cancellationToken.IsCancellationRequested || sequence != Volatile.Read(ref _saturation_sequence))
                return;
            // An unsupported result leaves the slider null and hidden; the previous slider is
            // disposed after the swap so bindings never point at a disposed instance.
            SaturationSliderViewModel? nextSlider = capability.IsSupported
                ? new SaturationSliderViewModel(snapshot, capability, _gpuColor, _status)
                : null;
            SaturationSliderViewModel? previousSlider = _saturation;
            _saturationVisible = capability.IsSupported;
            _saturation = nextSlider;
            previousSlider?.Dispose();
            Raise(nameof(Saturation));
            Raise(nameof(SupportsSaturation));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer topology snapshot owns this monitor's color state.
        }
    }

    internal Task GetGpuColorProbeTask() => _saturationProbe;

    /// <summary>
    /// Marks the baseline as being applied, which makes ConfirmedSoftwareGammaFactor null and
    /// disables restore until the probe finishes. The old slider is handed to the async part rather
    /// than disposed here, so its pending writes can finish.
    /// </summary>
    private void RefreshSoftwareGamma()
    {
        MonitorSnapshot snapshot = Snapshot;
        int sequence = Interlocked.Increment(ref _softwareGammaSequence);
        CancellationTokenSource replacement = new();
        CancellationTokenSource? previousTokenSource = _softwareGammaC_T_S;
        _softwareGammaC_T_S = replacement;
        previousTokenSource?.Cancel();
        previousTokenSource?.Dispose();
        SoftwareGammaSliderViewModel? previousSlider = _softwareGammaSlider;
        _isApplyingSoftwareGammaBaseline = true;
        _softwareGammaCapability = null;
        RefreshSoftwareGammaDiagnosticText();
        Raise(nameof(CanRestoreSoftwareGammaBaseline));
        Raise(nameof(ConfirmedSoftwareGammaFactor));
        _softwareGammaProbe = RefreshSoftwareGammaAsync(snapshot, sequence, replacement.Token, previousSlider);
    }

    /// <summary>
    /// Starts a fresh probe every time it is called, not only when none exists, and returns that
    /// probe's task; with no provider it completes at once.
    /// </summary>
    internal Task EnsureSoftwareGammaProbe()
    {
        if (_softwareGamma is null)
            return Task.CompletedTask;
        RefreshSoftwareGamma();
        return _softwareGammaProbe;
    }

    private async Task RefreshSoftwareGammaAsync(
        MonitorSnapshot snapshot,
        int sequence,
        CancellationToken cancellationToken,
        SoftwareGammaSliderViewModel? previousSlider)
    {
        // Waits until the old slider's write queue is idle, so a pending gamma write finishes
        // before the slider is replaced and the device is re-probed; cancellation by a newer probe
        // just returns.
        if (previousSlider is not null)
        {
            try
            {
                await previousSlider.WaitForQueueIdle().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }
        if (cancellationToken.IsCancellationRequested
            || sequence != Volatile.Read(ref _softwareGammaSequence))
        {
            return;
        }
        // The old slider is removed only if it is still the current one; if another probe already
        // swapped it out, that probe has handled unhooking and disposal.
        if (previousSlider is not null && ReferenceEquals(_softwareGammaSlider, previousSlider))
        {
            _softwareGammaSlider = null;
            if (_softwareGammaSliderPropertyChanged is not null)
                previousSlider.PropertyChanged -= _softwareGammaSliderPropertyChanged;
            _softwareGammaSliderPropertyChanged = null;
            previousSlider.Dispose();
        }
        // The control is hidden for the duration of the device probe.
        _softwareGammaVisible = false;
        Raise(nameof(SupportsSoftwareGamma));
        Raise(nameof(SoftwareGamma));
        try
        {
            SoftwareGammaCapability capability
                = await _softwareGamma!.ProbeAsync(snapshot, cancellationToken);
            if (cancellationToken.IsCancellationRequested
                || sequence != Volatile.Read(ref _softwareGammaSequence))
            {
                return;
            }
            // Only an available capability gets a slider; the capability is kept either way so the
            // diagnostic and the restore button can reflect it.
            SoftwareGammaSliderViewModel? nextSlider = capability.IsAvailable
                ? new SoftwareGammaSliderViewModel(snapshot, capability, _softwareGamma, _status)
                : null;
            _softwareGammaCapability = capability;
            SoftwareGammaSliderViewModel? oldSlider = _softwareGammaSlider;
            _softwareGammaSlider = nextSlider;
            _softwareGammaVisible = capability.IsAvailable;
            _isApplyingSoftwareGammaBaseline = false;
            RefreshSoftwareGammaDiagnosticText();
            // The relay handler moves from the old slider to the new one before the old one is
            // disposed, so ConfirmedFactor changes keep reaching this view model.
            if (oldSlider is not null && _softwareGammaSliderPropertyChanged is not null)
                oldSlider.PropertyChanged -= _softwareGammaSliderPropertyChanged;
            _softwareGammaSliderPropertyChanged = RelaySoftwareGammaChange;
            if (nextSlider is not null)
                nextSlider.PropertyChanged += _softwareGammaSliderPropertyChanged;
            oldSlider?.Dispose();
            Raise(nameof(SupportsSoftwareGamma));
            Raise(nameof(SoftwareGamma));
            Raise(nameof(SoftwareGammaDiagnostic));
            Raise(nameof(CanRestoreSoftwareGammaBaseline));
            Raise(nameof(ConfirmedSoftwareGammaFactor));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer display-topology snapshot owns this monitor.
        }
    }

    /// <summary>
    /// Returns null without writing when there is no provider or restore is not currently allowed.
    /// The write origin is marked as User until the method returns, then the capability is probed
    /// again so the slider reflects the restored state.
    /// </summary>
    internal async Task<MonitorOperationResult?> RestoreSoftwareGammaBaselineAsync()
    {
        if (_softwareGamma is null || !CanRestoreSoftwareGammaBaseline)
            return null;

        using IDisposable _ = WriteOriginContext.Push(WriteOrigin.User);
        MonitorOperationResult result = await _softwareGamma.RestoreBaselineAsync(Snapshot);
        _status(result.WasApplied
            ? Localizer.Get("status.virtual.restoredForMonitor", Name)
            : result.Message);
        await EnsureSoftwareGammaProbe();
        return result;
    }

    /// <summary>
    /// Without a capability the text reads probing or unsupported depending on whether a provider
    /// exists. An available capability is available or unverified depending on IsVerified;
    /// otherwise the unavailable reason picks the text, and unknown reasons fall back to
    /// unsupported.
    /// </summary>
    private void RefreshSoftwareGammaDiagnosticText()
    {
        _softwareGammaDiagnostic = _softwareGammaCapability is null
            ? _softwareGamma is null ? Localizer.Get("control.virtual.diagnostic.unsupported") : Localizer.Get("control.virtual.diagnostic.probing")
            : _softwareGammaCapability.IsAvailable && _softwareGammaCapability.IsVerified
                ? Localizer.Get("control.virtual.diagnostic.available")
                : _softwareGammaCapability.IsAvailable ? Localizer.Get("control.virtual.diagnostic.unverified")
                : _softwareGammaCapability.UnavailableReason switch
                {
                    SoftwareGammaUnavailableReason.UnsupportedByDriver => Localizer.Get("control.virtual.diagnostic.driver"),
                    SoftwareGammaUnavailableReason.ConnectedToOtherAdapter => Localizer.Get("control.virtual.diagnostic.adapter"),
                    SoftwareGammaUnavailableReason.DisplayDeviceNotFound => Localizer.Get("control.virtual.diagnostic.missing"),
                    _ => Localizer.Get("control.virtual.diagnostic.unsupported"),
                };
        Raise(nameof(SoftwareGammaDiagnostic));
    }

    internal Task GetSoftwareGammaProbeTask() => _softwareGammaProbe;

    /// <summary>
    /// Worker for the brightness queue. The follow-up callback runs only after an applied write,
    /// and an unapplied write sets the flag that triggers a read-back once the queue is idle.
    /// </summary>
    private async Task ApplyBrightnessAsync(uint brightness)
    {
        MonitorOperationResult result = await _control.SetBrightnessAsync(Id, brightness);
        _brightnessMayReturnUnconfirmed = !result.WasApplied;
        if (result.WasApplied && _brightnessApplied is not null)
            await _brightnessApplied(Id, brightness);

        _status(result.WasApplied
            ? Localizer.Get("status.appliedBrightness", Name, brightness)
            : result.Message);
    }

    /// <summary>
    /// If a user write or forced value bumped the generation during the read, the read result is
    /// dropped. A successful read is capped at 100 (for example 120 becomes 100); a failed read
    /// falls back to the snapshot value, or keeps the shown value when that is null.
    /// </summary>
    private async Task RestoreBrightnessAsync(int generation)
    {
        (MonitorOperationResult result, uint? percentage)
            = await _control.GetBrightnessAsync(Id);
        if (generation != _brightnessWriteGeneration)
            return;

        // The setter guard keeps the raised Brightness value from being queued back to the
        // monitor.
        _isInitializingBrightness = true;
        _brightness = result.IsSuccess && percentage is not null
            ? Math.Min(percentage.Value, 100)
            : Snapshot.Brightness ?? _brightness;
        Raise(nameof(Brightness));
        Raise(nameof(BrightnessCaption));
        _isInitializingBrightness = false;
    }

    private void SelectInput(InputSourceButtonViewModel button)
    {
        // A click on the already active input is ignored unless a switch is in progress; during a
        // switch the user may click back to the active input to override the pending one.
        if (!SupportsInput || (button.Code == ActiveInputValue && !IsApplyingInput))
            return;

        _pendingInput = button.Code;
        IsApplyingInput = true;
        RefreshInputButtons();
        _status(InputMayNeedWake
            ? Localizer.Get("status.switchingInput.wake", Name, button.Name)
            : Localizer.Get("status.switchingInput", Name, button.Name));
        _inputQueue.Enqueue(button.Code);
    }

    /// <summary>
    /// Worker for the input queue; the status text uses the listed name, or the code as two hex
    /// digits (code 15 gives "0x0F") when the input is not listed.
    /// </summary>
    private async Task ApplyInputAsync(byte inputCode)
    {
        string inputName = Inputs.FirstOrDefault(source => source.Code == inputCode)?.Name
            ?? $"0x{inputCode:X2}";
        _status(Localizer.Get("status.applyingInput", Name, inputName));
        MonitorOperationResult result = await _control.SetInputAsync(Id, inputCode);
        if (result.WasApplied)
            ApplyConfirmedInput(inputCode);

        _status(result.WasApplied
            ? Localizer.Get("status.appliedInput", Name, inputName)
            : result.Message);
    }

    /// <summary>
    /// Each confirmed switch bumps the generation, so snapshots read before it are treated as stale
    /// by ApplySnapshot.
    /// </summary>
    internal void ApplyConfirmedInput(byte inputCode)
    {
        _inputGeneration++;
        ApplyInputState(new InputState(inputCode, InputStateSource.ConfirmedWrite, DateTimeOffset.UtcNow));
        Raise(nameof(Snapshot));
        Raise(nameof(SupportsInput));
        Raise(nameof(InputSourceHint));
        RefreshInputButtons();
    }

    /// <summary>
    /// An input switched elsewhere (the input wizard's test and restore) is taken over as
    /// confirmed, the same as one switched here.
    /// </summary>
    internal void OnInputChanged(byte inputCode) => ApplyConfirmedInput(inputCode);

    /// <summary>
    /// Reads the brightness back after a write made outside the slider (a preset), so the slider
    /// shows the value the monitor settled on. A user write since then wins.
    /// </summary>
    internal Task RefreshCurrentStateAsync() => RestoreBrightnessAsync(_brightnessWriteGeneration);

    /// <summary>
    /// A confirmed input sets CurrentInput and turns the input capability on, since a switch that
    /// worked proves support; an unconfirmed state clears CurrentInput but leaves the capability as
    /// reported.
    /// </summary>
    private void ApplyInputState(InputState state)
    {
        _inputState = state;
        Snapshot = state.IsConfirmed
            ? Snapshot with
            {
                CurrentInput = state.Value,
                Capabilities = Snapshot.Capabilities with { SupportsInputSource = true }
            }
            : Snapshot with { CurrentInput = null };
    }

    /// <summary>
    /// Feature sliders are rebuilt only when the enabled code set really differs, which avoids
    /// disposing sliders on profile saves that did not touch them. Input state is always rebuilt
    /// because custom, hidden and ordered inputs come from the profile.
    /// </summary>
    internal void ApplyProfile(MonitorProfile? profile)
    {
        _profile = profile;
        Raise(nameof(SoftwareGamma));
        Set(ref _displayName, Adapters.DisplayNameResolver.GetDisplayName(Snapshot, profile?.CustomName), nameof(Name));
        HashSet<byte> enabledFeatureCodes = (profile?.EnabledFeatureCodes ?? [0x10]).ToHashSet();
        if (!enabledFeatureCodes.SetEquals(_enabledFeatureCodes))
        {
            _enabledFeatureCodes = enabledFeatureCodes;
            RebuildFeatureSliders();
        }
        RebuildInputState(Snapshot);
    }

    /// <summary>
    /// Old sliders are disposed before the collection is cleared; brightness and disabled codes are
    /// filtered out by IncludeAdjustableFeature.
    /// </summary>
    private void RebuildFeatureSliders()
    {
        foreach (FeatureSliderViewModel slider in FeatureSliders)
            slider.Dispose();
        FeatureSliders.Clear();
        foreach (MonitorFeature feature in Snapshot.Capabilities.AdjustableFeatures.Where(IncludeAdjustableFeature))
            FeatureSliders.Add(new FeatureSliderViewModel(Id, feature, _control, _status));
    }

    /// <summary>
    /// A button is pending only while a switch is in flight and it holds the queued code, so the
    /// active and pending marks can differ during a switch.
    /// </summary>
    private void RefreshInputButtons()
    {
        foreach (InputSourceButtonViewModel button in InputButtons)
        {
            bool isActive = button.Code == ActiveInputValue;
            bool isPending = IsApplyingInput && button.Code == _pendingInput;
            button.SetState(isActive, isPending);
        }
        RefreshKvmTargets();
    }

    /// <summary>
    /// KVM targets are every visible input except the active one. The collection is rebuilt only
    /// when the code and name sequence differs, but the dependent properties are raised every time
    /// because CanDisableInWindows and SupportsInput may have changed.
    /// </summary>
    private void RefreshKvmTargets()
    {
        InputSource[] targets = Inputs.Where(IncludeInput).ToArray();
        if (!KvmTargetInputs.Select(source => (source.Code, source.Name)).SequenceEqual(targets.Select(source => (source.Code, source.Name))))
        {
            KvmTargetInputs.Clear();
            foreach (InputSource target in targets)
                KvmTargetInputs.Add(target);
        }
        Raise(nameof(CanSendToOtherPc));
        Raise(nameof(KvmSendToolTip));
    }

    internal Task GetBrightnessIdle() => _brightnessQueue.WhenIdle;

    internal Task GetInputIdle() => _inputQueue.WhenIdle;

    /// <summary>
    /// Route changes compare case-insensitively, so "DISPLAY1" and "display1" count as the same
    /// route. A mode change is any route change or any change in display mode, resolution, refresh
    /// rate or connector; it decides whether software gamma is probed again.
    /// </summary>
    internal void ApplySnapshot(MonitorSnapshot snapshot, int? inputGeneration = null)
    {
        bool routeChanged = !string.Equals(Snapshot.RouteKey, snapshot.RouteKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Snapshot.Identity.DisplayPath, snapshot.Identity.DisplayPath, StringComparison.OrdinalIgnoreCase);
        bool modeChanged = routeChanged
            || Snapshot.DisplayModes?.Current != snapshot.DisplayModes?.Current
            || Snapshot.Resolution?.Current != snapshot.Resolution?.Current
            || Snapshot.RefreshRateHertz != snapshot.RefreshRateHertz
            || Snapshot.RefreshRates?.CurrentHertz != snapshot.RefreshRates?.CurrentHertz
            || Snapshot.ConnectorTechnology != snapshot.ConnectorTechnology;
        // Example: a snapshot read at generation 3 while _inputGeneration is 4 predates the last
        // confirmed switch, so the current input state is kept. The same happens while a switch is
        // in flight, so a slow read cannot undo it.
        bool inputIsStale = inputGeneration is int generation && generation < _inputGeneration;
        InputState inputState = !IsApplyingInput && !inputIsStale
            ? MonitorInputSourceResolver.ResolveInputState(_inputState, snapshot)
            : _inputState;

        // The snapshot is replaced before ApplyInputState because that method builds on the
        // current Snapshot.
        Snapshot = snapshot;
        ApplyInputState(inputState);
        // Everything up to the end of this block runs with setters disabled, so rebuilding
        // selections and raising Brightness cannot start writes.
        _isInitializingBrightness = true;
        RebuildInputState(snapshot);
        // Each option list is left alone while its own write is in flight, so the pending
        // selection is not replaced by a value read before the write finished.
        if (!IsApplyingDisplayScale)
            RefreshDisplayScaleState(snapshot);
        if (!IsApplyingRefreshRate)
            RefreshRefreshRateState(snapshot);
        if (!IsApplyingResolution)
            RebuildResolutionOptions(snapshot);
        // The device reading replaces the shown brightness only when no write is queued and the
        // snapshot has a value.
        if (!IsApplyingBrightness && snapshot.Brightness is uint brightness)
            _brightness = brightness;

        Raise(nameof(Snapshot));
        Raise(nameof(SupportsBrightness));
        Raise(nameof(ShowBrightness));
        Raise(nameof(TechnicalSummary));
        Raise(nameof(SupportMessage));
        Raise(nameof(Brightness));
        Raise(nameof(BrightnessCaption));
        Raise(nameof(IsPrimary));
        Raise(nameof(CanSetPrimary));
        Raise(nameof(PrimaryDisplayLabel));
        Raise(nameof(IsInternalDisplay));
        Raise(nameof(InternalDisplayHint));
        Raise(nameof(SupportsInput));
        Raise(nameof(InputSourceHint));
        Raise(nameof(ShowInputSection));
        Raise(nameof(SupportsPower));
        TogglePowerCommand.RaiseCanExecuteChanged();
        Raise(nameof(CanAdjustBrightness));
        Raise(nameof(WindowsDisplayNumber));
        Raise(nameof(PositionSummary));
        Raise(nameof(SupportsDisplayScale));
        Raise(nameof(SupportsRefreshRate));
        Raise(nameof(SupportsResolution));
        RefreshInputButtons();
        _isInitializingBrightness = false;

        // A new route invalidates the probed HDR state: it is cleared at once so the button
        // disables, then probed again.
        if (routeChanged)
        {
            _hdr_state = null;
            Raise(nameof(SupportsHdr));
            Raise(nameof(ReliableHdrState));
            Raise(nameof(IsHdrEnabled));
            Raise(nameof(HdrButtonLabel));
            ToggleHdrCommand.RaiseCanExecuteChanged();
            RefreshSupportMessage();
        }
        if (routeChanged && _gpuColor is not null)
            RefreshSaturation();
        if (modeChanged && _softwareGamma is not null)
            RefreshSoftwareGamma();
    }

    public void ArmDisplayScaleInput() => _isDisplayScaleInputArmed = true;

    /// <summary>
    /// The previous percentage is captured before the await, and Snapshot is read again afterwards
    /// because ApplySnapshot may replace it meanwhile. On a failed write the old selection is
    /// restored inside the init window so the setter does not write it again; no match leaves the
    /// selection null.
    /// </summary>
    private async Task ApplyDisplayScaleAsync(uint percentage)
    {
        IsApplyingDisplayScale = true;
        _status(Localizer.Get("status.applyingDisplayScale", Name, percentage));
        uint? current = Snapshot.DisplayScale?.CurrentPercentage;
        MonitorOperationResult result = await _displayScale.SetScaleAsync(Snapshot, percentage);
        DisplayScaleState? updatedState = Snapshot.DisplayScale;
        if (result.WasApplied && updatedState is not null)
        {
            Snapshot = Snapshot with { DisplayScale = updatedState with { CurrentPercentage = percentage } };
            Raise(nameof(Snapshot));
            _status(Localizer.Get("status.appliedDisplayScale", Name, percentage));
        }
        else
        {
            _isInitializingBrightness = true;
            _selectedDisplayScale = DisplayScaleOptions.FirstOrDefault(option => option.Percentage == current);
            Raise(nameof(SelectedDisplayScale));
            _isInitializingBrightness = false;
            _status(result.Message);
        }
        IsApplyingDisplayScale = false;
    }

    /// <summary>
    /// Unlike the property setter, this path skips the arm and init checks, so callers can set the
    /// scale directly.
    /// </summary>
    internal Task SetDisplayScaleAsync(uint percentage) => ApplyDisplayScaleAsync(percentage);

    public void ArmRefreshRateInput() => _isRefreshRateInputArmed = true;

    /// <summary>
    /// Same pattern as the display scale: success patches both refresh-rate fields, failure
    /// restores the old option by exact double equality, which gives null if the previous rate is
    /// not in the list.
    /// </summary>
    private async Task ApplyRefreshRateAsync(double hertz)
    {
        IsApplyingRefreshRate = true;
        _status(Localizer.Get("status.applyingRefreshRate", Name, $"{hertz:0.###}"));
        double? current = Snapshot.RefreshRates?.CurrentHertz;
        MonitorOperationResult result = await _refreshRate.SetRefreshRateAsync(Snapshot, hertz);
        RefreshRateState? updatedRates = Snapshot.RefreshRates;
        if (result.WasApplied && updatedRates is not null)
        {
            Snapshot = Snapshot with
            {
                RefreshRates = updatedRates with { CurrentHertz = hertz },
                RefreshRateHertz = hertz
            };
            Raise(nameof(Snapshot));
            Raise(nameof(PositionSummary));
            _status(Localizer.Get("status.appliedRefreshRate", Name, $"{hertz:0.###}"));
        }
        else
        {
            _isInitializingBrightness = true;
            _selectedRefreshRate = RefreshRateOptions.FirstOrDefault(option => option.Hertz == current);
            Raise(nameof(SelectedRefreshRate));
            _isInitializingBrightness = false;
            _status(result.Message);
        }
        IsApplyingRefreshRate = false;
    }

    internal Task SetRefreshRateAsync(double hertz) => ApplyRefreshRateAsync(hertz);

    public void ArmResolutionInput() => _isResolutionInputArmed = true;

    /// <summary>
    /// Same pattern again: success stores the new width and height as the current resolution,
    /// failure selects the option matching the previous width and height.
    /// </summary>
    private async Task ApplyResolutionAsync(int width, int height)
    {
        IsApplyingResolution = true;
        _status(Localizer.Get("status.applyingResolution", Name, width, height));
        ScreenResolution? current = Snapshot.Resolution?.Current;
        MonitorOperationResult result = await _resolution.SetResolutionAsync(Snapshot, width, height);
        ResolutionState? updated = Snapshot.Resolution;
        if (result.WasApplied && updated is not null)
        {
            Snapshot = Snapshot with { Resolution = updated with { Current = new ScreenResolution(width, height) } };
            Raise(nameof(Snapshot));
            Raise(nameof(PositionSummary));
            _status(Localizer.Get("status.appliedResolution", Name, width, height));
        }
        else
        {
            _isInitializingBrightness = true;
            _selectedResolution = ResolutionOptions.FirstOrDefault(option => option.Width == current?.Width && option.Height == current?.Height);
            Raise(nameof(SelectedResolution));
            _isInitializingBrightness = false;
            _status(result.Message);
        }
        IsApplyingResolution = false;
    }

    internal Task SetResolutionAsync(int width, int height) => ApplyResolutionAsync(width, height);

    /// <summary>
    /// The option list is rebuilt only when the width/height sequence differs, keeping instances
    /// stable; the selection is always recomputed and becomes null when the current resolution is
    /// not listed.
    /// </summary>
    private void RebuildResolutionOptions(MonitorSnapshot snapshot)
    {
        var available = snapshot.Resolution?.AvailableResolutions ?? [];
        if (!ResolutionOptions.Select(option => (option.Width, option.Height)).SequenceEqual(available.Select(option => (option.Width, option.Height))))
        {
            ResolutionOptions.Clear();
            foreach (ScreenResolution resolution in available)
                ResolutionOptions.Add(new ResolutionOption(resolution.Width, resolution.Height));

        }
        _selectedResolution = ResolutionOptions.FirstOrDefault(option => option.Width == snapshot.Resolution?.Current.Width && option.Height == snapshot.Resolution?.Current.Height);
        Raise(nameof(SelectedResolution));
    }

    /// <summary>
    /// Rates are compared in order and by exact value, so a reordered or slightly different list
    /// rebuilds the options.
    /// </summary>
    private void RefreshRefreshRateState(MonitorSnapshot snapshot)
    {
        IReadOnlyList<double> available = snapshot.RefreshRates?.AvailableHertz ?? [];
        if (!RefreshRateOptions.Select(option => option.Hertz).SequenceEqual(available))
        {
            RefreshRateOptions.Clear();
            foreach (double hertz in available)
                RefreshRateOptions.Add(new RefreshRateOption(hertz));

        }
        _selectedRefreshRate = RefreshRateOptions.FirstOrDefault(option => option.Hertz == snapshot.RefreshRates?.CurrentHertz);
        Raise(nameof(SelectedRefreshRate));
    }

    /// <summary>
    /// Each option records whether it is the recommended percentage; the selection is null when the
    /// current percentage is not in the list.
    /// </summary>
    private void RefreshDisplayScaleState(MonitorSnapshot snapshot)
    {
        IReadOnlyList<uint> available = snapshot.DisplayScale?.AvailablePercentages ?? [];
        if (!DisplayScaleOptions.Select(option => option.Percentage).SequenceEqual(available))
        {
            DisplayScaleOptions.Clear();
            foreach (uint percentage in available)
                DisplayScaleOptions.Add(new DisplayScaleOption(percentage, percentage == snapshot.DisplayScale?.RecommendedPercentage));
        }

        _selectedDisplayScale = DisplayScaleOptions.FirstOrDefault(option => option.Percentage == snapshot.DisplayScale?.CurrentPercentage);
        Raise(nameof(SelectedDisplayScale));
    }

    /// <summary>
    /// Discovered and manual inputs are merged, and when both share a code the last one (the manual
    /// entry) wins. Hidden codes are then removed and the profile order applied.
    /// </summary>
    private void RebuildInputState(MonitorSnapshot snapshot)
    {
        // The user's own input list only applies while Windows has not corrected the capabilities.
        List<InputSource> manualInputs = snapshot.Capabilities.InputSourcesAreCorrected
            ? []
            : _profile?.CustomInputs ?? [];
        IReadOnlyList<InputSource> discovered = MonitorInputSourceResolver.VisibleInputs(
            snapshot.Capabilities.InputSources.Concat(manualInputs).GroupBy(source => source.Code).Select(group => group.Last()),
            _profile?.HiddenInputCodes);
        discovered = MonitorInputSourceResolver.OrderByCustom(discovered, _profile?.InputOrder);

        // Returning early when codes and names match keeps the existing buttons, and with them
        // their bindings and pending state.
        if (Inputs.Select(source => (source.Code, source.Name)).SequenceEqual(discovered.Select(source => (source.Code, source.Name))))
            return;

        Inputs.Clear();
        InputButtons.Clear();
        foreach (InputSource source in discovered)
        {
            Inputs.Add(source);
            InputButtons.Add(new InputSourceButtonViewModel(source, SelectInput));
        }
        RefreshInputButtons();
    }

    /// <summary>
    /// The power state is tracked locally, starting at on, and changes only when the write is
    /// applied; it is not read back from the monitor.
    /// </summary>
    private async Task TogglePowerAsync()
    {
        if (!SupportsPower)
            return;
        bool target = !IsPowerOn;
        _status(Localizer.Get(target ? "status.poweringOn" : "status.poweringOff", Name));
        MonitorOperationResult result = await _control.SetPowerAsync(Id, target);
        if (result.WasApplied)
        {
            IsPowerOn = target;
        }

        _status(result.WasApplied
            ? Localizer.Get(target ? "status.powerOnCommandSent" : "status.powerOffCommandSent", Name)
            : result.Message);
    }

    /// <summary>
    /// Only an applied write flips the cached HDR state. A failed result is logged and any other
    /// result only reaches the status line. Software gamma is probed again after every attempt,
    /// applied or not.
    /// </summary>
    private async Task ToggleHdrAsync()
    {
        if (!SupportsHdr)
            return;
        bool enable = !IsHdrEnabled;
        IsApplyingHdr = true;
        MonitorOperationResult result = await _hdr.SetHdrEnabledAsync(Snapshot, enable);
        if (result.WasApplied)
        {
            _hdr_state = _hdr_state! with { IsEnabled = enable };
            Raise(nameof(SupportsHdr));
            Raise(nameof(IsHdrEnabled));
            Raise(nameof(HdrButtonLabel));
        }
        else if (!result.IsSuccess)
        {
            _log?.Error("HDR", string.Concat(Name, " · ", result.Message), null);
        }

        _status(result.Message);
        IsApplyingHdr = false;
        await EnsureSoftwareGammaProbe();
    }

    private bool CanTogglePower() => SupportsPower;
    private bool CanToggleHdr() => SupportsHdr;

    // Takes over a brightness value read from the monitor without sending it back.
    internal void SetBrightnessFromDevice(uint percentage)
    {
        // Unlike ForceBrightnessValue this does not bump the write generation, so a read-back
        // already in flight can still replace the value.
        _isInitializingBrightness = true;
        _brightness = Math.Min(percentage, 100);
        Raise(nameof(Brightness));
        Raise(nameof(BrightnessCaption));
        _isInitializingBrightness = false;
    }

    // Overwrites the shown brightness and invalidates pending read-backs
    // without letting the Brightness setter send the value again.
    internal void ForceBrightnessValue(uint percentage)
    {
        _brightnessWriteGeneration++;
        _isInitializingBrightness = true;
        _brightness = Math.Min(percentage, 100);
        Raise(nameof(Brightness));
        Raise(nameof(BrightnessCaption));
        _isInitializingBrightness = false;
    }

    /// <summary>
    /// CanAdjustBrightness is raised only on a real change.
    /// </summary>
    internal void SetChillModeActive(bool active)
    {
        if (_isChillActive == active)
            return;
        _isChillActive = active;
        Raise(nameof(CanAdjustBrightness));
    }

    /// <summary>
    /// Both fields are updated before checking, because the two Set calls are separate statements;
    /// the combined properties are raised when either changed.
    /// </summary>
    internal void SetFocusState(bool hasFocus, bool isFocusedDisplay)
    {
        bool focusChanged = Set(ref _focusActive, hasFocus, "IsFocusActive");
        bool pinChanged = Set(ref _isFocusedDisplay, isFocusedDisplay, "IsFocusedDisplay");
        if (!focusChanged && !pinChanged)
            return;
        Raise(nameof(IsFocusedDisplay));
        Raise(nameof(IsDimmedByFocus));
        Raise("FocusPinToolTip");
    }

    internal void SetPrimary(bool isPrimary)
    {
        if (Snapshot.IsPrimary == isPrimary)
            return;
        Snapshot = Snapshot with { IsPrimary = isPrimary };
        Raise(nameof(Snapshot));
        Raise(nameof(IsPrimary));
        Raise(nameof(CanSetPrimary));
        Raise(nameof(PrimaryDisplayLabel));
    }

    /// <summary>
    /// Uses the last marker in the name and the digits right after it. Examples: "\\.\DISPLAY2"
    /// gives "2", "\\.\DISPLAY12\Monitor0" gives "12"; null, blank, no marker or no digits give
    /// "?".
    /// </summary>
    internal static string ParseWindowsDisplayNumber(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return "?";
        const string marker = @"\\.\DISPLAY";
        int index = deviceName.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return "?";
        int start = index + marker.Length;
        int end = start;
        while (end < deviceName.Length && char.IsDigit(deviceName[end]))
            end++;
        return end > start ? deviceName[start..end] : "?";
    }

    /// <summary>
    /// Sequences are bumped before cancelling, so a probe finishing concurrently fails its sequence
    /// check and publishes nothing. Queues and child sliders are disposed after that.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Increment(ref _support_sequence);
        _support_c_t_s?.Cancel();
        _support_c_t_s?.Dispose();
        _support_c_t_s = null;
        Interlocked.Increment(ref _saturation_sequence);
        _saturation_c_t_s?.Cancel();
        _saturation_c_t_s?.Dispose();
        _saturation_c_t_s = null;
        Interlocked.Increment(ref _softwareGammaSequence);
        _softwareGammaC_T_S?.Cancel();
        _softwareGammaC_T_S?.Dispose();
        _softwareGammaC_T_S = null;
        _brightnessQueue.Dispose();
        _inputQueue.Dispose();
        foreach (FeatureSliderViewModel slider in FeatureSliders)
            slider.Dispose();
        _saturation?.Dispose();
        _saturation = null;
        _softwareGammaSlider?.Dispose();
        _softwareGammaSlider = null;
        _softwareGammaSliderPropertyChanged = null;
    }

    private void HandleBrightnessQueueFailure(Exception exception)
        => _status(exception.Message);

    /// <summary>
    /// When the queue drains, the applying caption is cleared, and if the last write was not
    /// applied the brightness is read back under the current generation.
    /// </summary>
    private void HandleBrightnessQueueIdle()
    {
        IsApplyingBrightness = false;
        Raise(nameof(BrightnessCaption));
        if (_brightnessMayReturnUnconfirmed)
            _ = RestoreBrightnessAsync(_brightnessWriteGeneration);
    }

    private void HandleInputQueueFailure(Exception exception)
        => _status(exception.Message);

    /// <summary>
    /// Clearing the pending code after the queue drains removes the pending mark from every button.
    /// </summary>
    private void HandleInputQueueIdle()
    {
        IsApplyingInput = false;
        _pendingInput = null;
        RefreshInputButtons();
    }

    /// <summary>
    /// Only a ConfirmedFactor change or a null name (meaning all properties changed) is relayed;
    /// every other slider property is ignored.
    /// </summary>
    private void RelaySoftwareGammaChange(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not nameof(SoftwareGammaSliderViewModel.ConfirmedFactor) and not null)
            return;
        Raise(nameof(ConfirmedSoftwareGammaFactor));
    }

    // Brightness (VCP 0x10) has its own row; only enabled range controls get a slider.
    private bool IncludeAdjustableFeature(MonitorFeature feature)
        => feature.Kind == FeatureKind.Continuous
            && feature.Percentage is not null
            && feature.Code != 0x10
            && _enabledFeatureCodes.Contains(feature.Code);

    /// <summary>
    /// With no confirmed input every input is a target; otherwise only the active input is
    /// excluded.
    /// </summary>
    private bool IncludeInput(InputSource source)
        => ActiveInputValue is null || source.Code != ActiveInputValue.Value;

}
