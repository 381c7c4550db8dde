/*
 * Backs the settings window. Its bindable properties read and write one shared AppSettings
 * instance directly, and monitors and presets are wrapped in editor view models that
 * UpdateMonitors and LoadPresets reconcile with live display detection. Change notifications from
 * this object and from its hotkey, monitor, input, feature, preset, assignment and preset-feature
 * editors pass through tracked handlers into ScheduleAutoSave. Names on an exclusion list are
 * skipped. ScheduleAutoSave restarts a 600 ms DispatcherTimer, so a burst of edits produces one
 * SaveSettingsAsync. Saving validates schedules, copies editor state back into the settings,
 * remaps changed display ids inside presets, renumbers orders and writes through ISettingsStore.
 * The _isInitializing flag suppresses autosave while the view model rebuilds its own collections,
 * and Dispose detaches every handler and stops both timers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.App.SystemServices;
using PrideRen.App.Views;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using UiStrings = global::Resources.UiStrings;
using RelayCommand = PrideRen.App.Mvvm.RelayCommand;
using AsyncRelayCommand = PrideRen.App.Mvvm.AsyncRelayCommand;
namespace PrideRen.App.ViewModels;
/// <summary>
/// The owner must call Dispose when the window goes away. Until then, the timers and the
/// subscriptions on nested editors and live monitors stay attached.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Names of this view model's own properties that OnOwnPropertyChanged ignores, so raising them
    /// never schedules a save. They are view state or values derived from other state. Three
    /// entries are given as plain strings rather than nameof, so those strings must match the
    /// raised names exactly.
    /// </summary>
    private static readonly HashSet<string> AutomationListProperties =
    [
        nameof(SelectedSection),
        nameof(Status),
        nameof(UpdateCheckStatus),
        nameof(SelectedMonitor),
        nameof(HasSelectedMonitor),
        nameof(ShowSelectMonitorHint),
        nameof(SelectedPreset),
        nameof(HasSelectedPreset),
        nameof(NoPresetSelected),
        nameof(SelectedPresetStartsAtLaunch),
        nameof(HasMonitors),
        nameof(IsWaitingForMonitors),
        nameof(NoSaturationSupportVisible),
        nameof(IsGlobalScheduleValid),
        nameof(ThemeOptions),
        nameof(LanguageOptions),
        "CanRefreshDisplays",
        "CanIdentifyDisplays",
        nameof(PreventSleepModeOptions),
        nameof(IsPreventSleepUntilTimeVisible),
        nameof(IsPreventSleepCustomDurationVisible),
        "PreventSystemSleepStatus",
        nameof(PreventSleepCustomMinutes),
        nameof(PreventSleepRemaining),
        nameof(IsChillBrightnessPercentVisible),
        nameof(IsFocusBrightnessPercentVisible),
        nameof(KvmHotkeyMonitorOptions),
        nameof(KvmHotkeyInputOptions),
        nameof(HasKvmHotkeyTargetOptions),
        nameof(DisplayLayoutMapItems),
        nameof(SelectedPresetShortcutSummary),
        nameof(HasSelectedPresetShortcut),
        nameof(SelectedPresetShortcutActionLabel),
        nameof(SelectedPresetAutomationCount),
        nameof(HasSelectedPresetAutomations),
        nameof(SelectedPresetAutomationSummary),
        nameof(SelectedPresetAutomationNames)
    ];
    /// <summary>
    /// Monitor editor property names that OnNestedPropertyChanged treats as transient. A change to
    /// one of them on a MonitorEditorViewModel does not schedule an autosave.
    /// </summary>
    private static readonly HashSet<string> MonitorTransientProperties =
    [
        UiStrings.MonitorViewStateProperty1,
        UiStrings.MonitorViewStateProperty2,
        UiStrings.MonitorViewStateProperty3,
        UiStrings.MonitorViewStateProperty4,
        UiStrings.MonitorViewStateProperty5,
        UiStrings.MonitorViewStateProperty6
    ];
    /// <summary>
    /// The single settings object that every setter mutates in place. SaveSettingsAsync persists
    /// this same instance, and ResetSettingsValues overwrites its contents instead of replacing it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly ISettingsStore _store;
    private readonly IMonitorControlService _control;
    private readonly IStartupService _startup;
    private readonly ILocalLog _log;
    /// <summary>
    /// Called after display-visibility toggles, language changes, successful saves, imports and
    /// resets, so the rest of the application can re-read _settings.
    /// </summary>
    private readonly Action _settingsChanged;
    private readonly Func<Task<string?>> _exportDiagnostics;
    private readonly Func<Task<string?>> _exportSettings;
    private readonly Func<Task<bool>> _importSettings;
    private readonly Func<bool> _confirmReset;
    private readonly Func<string, bool> _confirmDeletePreset;
    private readonly Func<string, bool> _confirmForgetDisconnectedDisplay;
    /// <summary>
    /// Together with _mainActiveDisplayIds, lets another part of the application veto forgetting a
    /// disconnected display while it is detecting or still using that display id.
    /// </summary>
    private readonly Func<bool> _mainIsDetecting;
    private readonly Func<IReadOnlyCollection<string>> _mainActiveDisplayIds;
    private readonly Func<bool> _confirmEnablePowerControl;
    private readonly Func<string, uint?>? _chillBaselineBrightness;
    private readonly Func<Task<UpdateInfo?>>? _checkForUpdates;
    private readonly Action? _identifyDisplays;
    private readonly Func<Task<SettingsDisplayRefreshResult>>? _refreshDisplays;
    private readonly IApplicationProcessProvider? _applicationProcessProvider;
    private readonly IApplicationLayerController? _applicationLayerController;
    private readonly Func<Preset, Task>? _applyPreset;
    private readonly Func<IReadOnlyCollection<string>>? _getFailedHotkeyGestures;
    private readonly Func<IReadOnlyList<CapturedWindowPlacement>>? _captureOpenWindows;
    /// <summary>
    /// True while display detection has not delivered a complete result. It drives
    /// IsWaitingForMonitors and HasNoMonitors and blocks forgetting disconnected displays.
    /// </summary>
    private bool _isDetecting;
    private SettingsSection _selectedSection;
    private MonitorEditorViewModel? _selectedMonitor;
    private PresetEditorViewModel? _selectedPreset;
    private bool _hasReliableSaturationSupport;
    /// <summary>
    /// While true, ScheduleAutoSave does nothing. UpdateMonitors sets it around reconciliation, and
    /// SaveSettingsAsync sets it around its post-save callbacks so they cannot schedule another
    /// save.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Optional hook invoked every time a save is scheduled, before the debounce timer restarts.
    /// </summary>
    private readonly Action? _autoSaveScheduled;
    private string _status = string.Empty;
    private string _updateCheckStatus = string.Empty;
    /// <summary>
    /// Injectable clock. All prevent-sleep deadlines and remaining-time text are computed from it
    /// rather than from the system clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly TimeZoneInfo _timeZone;
    private PreventSleepModeOption? _selectedPreventSleepMode;
    private string _preventSleepUntilLocalTime = string.Empty;
    /// <summary>
    /// Minutes used by the custom prevent-sleep duration. The setter keeps it within
    /// MinimumPreventSleepMinutes..MaximumPreventSleepMinutes, i.e. 5 minutes to 24 hours.
    /// </summary>
    private int _preventSleepCustomMinutes = 90;
    private const int MinimumPreventSleepMinutes = 5;
    private const int MaximumPreventSleepMinutes = 1440;
    /// <summary>
    /// Maps each source subscribed through TrackPropertyChanged to the exact delegate attached to
    /// it. This lets the same delegate be removed later, and it stops a source from being
    /// subscribed twice.
    /// </summary>
    private readonly Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler> _nestedPropertyHandlers = [];
    /// <summary>
    /// Monitors currently tracked. The tables below hold, per monitor, the input and feature
    /// editors it tracks and the collection handlers attached to its Inputs and Features.
    /// </summary>
    private readonly HashSet<MonitorEditorViewModel> _monitorCollectionHandlers = [];
    private readonly Dictionary<MonitorEditorViewModel, HashSet<InputEditorViewModel>> _monitorInputPropertyHandlers = [];
    private readonly Dictionary<MonitorEditorViewModel, HashSet<FeatureToggleViewModel>> _monitorFeaturePropertyHandlers = [];
    private readonly Dictionary<MonitorEditorViewModel, NotifyCollectionChangedEventHandler> _monitorInputCollectionHandlers = [];
    private readonly Dictionary<MonitorEditorViewModel, NotifyCollectionChangedEventHandler> _monitorFeatureCollectionHandlers = [];
    /// <summary>
    /// Presets currently tracked. The following tables hold, per preset or per assignment, the
    /// delegates and child editors needed to unsubscribe them precisely.
    /// </summary>
    private readonly HashSet<PresetEditorViewModel> _presetCollectionHandlers = [];
    private readonly Dictionary<PresetEditorViewModel, HashSet<PresetAssignmentViewModel>> _presetAssignmentPropertyHandlers = [];
    /// <summary>
    /// Set of every tracked assignment, independent of which preset listed it, so one assignment
    /// object is subscribed only once.
    /// </summary>
    private readonly HashSet<PresetAssignmentViewModel> _trackedPresetAssignments = [];
    private readonly Dictionary<PresetAssignmentViewModel, HashSet<PresetFeatureViewModel>> _presetFeaturePropertyHandlers = [];
    private readonly Dictionary<PresetEditorViewModel, PropertyChangedEventHandler> _presetPropertyHandlers = [];
    private readonly Dictionary<PresetEditorViewModel, PropertyChangedEventHandler> _presetHotkeyPropertyHandlers = [];
    private readonly Dictionary<PresetEditorViewModel, NotifyCollectionChangedEventHandler> _presetAssignmentCollectionHandlers = [];
    private readonly Dictionary<PresetAssignmentViewModel, NotifyCollectionChangedEventHandler> _presetAssignmentFeatureCollectionHandlers = [];
    /// <summary>
    /// The three top-level handlers are stored so Dispose can detach exactly the delegates that
    /// were attached.
    /// </summary>
    private NotifyCollectionChangedEventHandler? _monitorsChangedHandler;
    private NotifyCollectionChangedEventHandler? _presetsChangedHandler;
    private PropertyChangedEventHandler? _ownPropertyChangedHandler;
    /// <summary>
    /// Debounce timer for autosave. Each ScheduleAutoSave restarts it, and the tick stops it before
    /// saving.
    /// </summary>
    private readonly DispatcherTimer _settingsDeferred;
    /// <summary>
    /// Runs only while a prevent-sleep deadline exists. Every 15 seconds it re-raises
    /// PreventSleepRemaining so the countdown text updates.
    /// </summary>
    private readonly DispatcherTimer _preventSleepTimer;
    public ObservableCollection<MonitorEditorViewModel> Monitors { get; } = [];
    public ObservableCollection<DisconnectedDisplayViewModel> DisconnectedDisplays { get; } = [];
    public ObservableCollection<PresetEditorViewModel> Presets { get; } = [];
    public AutomationsViewModel? Automations { get; private set; }
    public ObservableCollection<PreventSleepModeOption> PreventSleepModeOptions { get; } = [];
    public IReadOnlyList<DiagnosticEntry> Diagnostics { get; }
    public string ApplicationVersion { get; }
    public bool HasMonitors => Monitors.Count > 0;
    public bool IsDetecting => _isDetecting;
    /// <summary>
    /// Shows the waiting state only while detection runs and nothing has been found yet. Once
    /// monitors exist, they are shown even if detection is still in progress.
    /// </summary>
    public bool IsWaitingForMonitors => IsDetecting && !HasMonitors;
    public bool HasNoMonitors => !IsDetecting && !HasMonitors;
    public bool HasDisconnectedMonitors => DisconnectedDisplays.Count > 0;
    public bool ShowSelectMonitorHint => HasMonitors && SelectedMonitor is null;

    /// <summary>
    /// Writes straight through without an equality check. The raised name is not on the exclusion
    /// list, so OnOwnPropertyChanged schedules an autosave.
    /// </summary>
    public int CommandDelayMilliseconds
    {
        get => _settings.CommandDelayMilliseconds;
        set
        {
            _settings.CommandDelayMilliseconds = value;
            Raise(nameof(CommandDelayMilliseconds));
        }
    }

    public int CommandTimeoutMilliseconds
    {
        get => _settings.CommandTimeoutMilliseconds;
        set
        {
            _settings.CommandTimeoutMilliseconds = value;
            Raise(nameof(CommandTimeoutMilliseconds));
        }
    }

    /// <summary>
    /// Skips work when unchanged. Otherwise it asks the startup service to register or unregister,
    /// and ApplyStartupRegistration may overwrite the stored value with the state the service
    /// actually reports.
    /// </summary>
    public bool StartWithWindows
    {
        get => _settings.StartWithWindows;
        set
        {
            if (_settings.StartWithWindows == value)
            {
                return;
            }
            _settings.StartWithWindows = value;
            ApplyStartupRegistration(value);
            Raise(nameof(StartWithWindows));
        }
    }

    public bool StartMinimized
    {
        get => _settings.StartMinimized;
        set
        {
            _settings.StartMinimized = value;
            Raise(nameof(StartMinimized));
        }
    }

    /// <summary>
    /// Turning the flag on or off through this property always clears the deadline, so true here
    /// means indefinite. It then re-derives the selected mode, raises the dependent texts and
    /// starts or stops the countdown timer.
    /// </summary>
    public bool PreventSystemSleep
    {
        get => _settings.PreventSystemSleep;
        set
        {
            _settings.PreventSystemSleep = value;
            _settings.PreventSystemSleepUntilUtc = null;
            SyncPreventSleepMode();
            Raise(nameof(PreventSystemSleep));
            Raise(nameof(SelectedPreventSleepMode));
            Raise("PreventSystemSleepStatus");
            Raise(nameof(PreventSleepRemaining));
            UpdateSleepTimer();
        }
    }

    /// <summary>
    /// A null value is ignored, so clearing the combo box selection does not change settings. The
    /// mode is applied only when Set reports a real change to a different option instance.
    /// </summary>
    public PreventSleepModeOption? SelectedPreventSleepMode
    {
        get => _selectedPreventSleepMode;
        set
        {
            if (value is null || !Set(ref _selectedPreventSleepMode, value, nameof(SelectedPreventSleepMode)))
            {
                return;
            }
            ApplyPreventSleepMode(value);
        }
    }

    /// <summary>
    /// Stores the typed text. It re-applies the mode only when Until-local-time is selected. If the
    /// text is not exact HH:mm, ApplyPreventSleepMode leaves the previous deadline in place.
    /// </summary>
    public string PreventSleepUntilLocalTime
    {
        get => _preventSleepUntilLocalTime;
        set
        {
            if (!Set(ref _preventSleepUntilLocalTime, value, nameof(PreventSleepUntilLocalTime)))
            {
                return;
            }
            if (SelectedPreventSleepMode?.Key == PreventSleepMode.UntilLocalTime)
            {
                ApplyPreventSleepMode(SelectedPreventSleepMode);
            }
        }
    }

    /// <summary>
    /// Out-of-range input is clamped before comparison: 0 becomes 5 and 2000 becomes 1440. If the
    /// clamped value equals the current one, nothing is re-applied.
    /// </summary>
    public int PreventSleepCustomMinutes
    {
        get => _preventSleepCustomMinutes;
        set
        {
            var clamped = Math.Clamp(value, MinimumPreventSleepMinutes, MaximumPreventSleepMinutes);
            if (!Set(ref _preventSleepCustomMinutes, clamped, nameof(PreventSleepCustomMinutes)))
            {
                return;
            }
            if (SelectedPreventSleepMode?.Key == PreventSleepMode.CustomDuration)
            {
                ApplyPreventSleepMode(SelectedPreventSleepMode);
            }
        }
    }

    public bool IsPreventSleepUntilTimeVisible
        => SelectedPreventSleepMode?.Key == PreventSleepMode.UntilLocalTime;

    public bool IsPreventSleepCustomDurationVisible
        => SelectedPreventSleepMode?.Key == PreventSleepMode.CustomDuration;

    /// <summary>
    /// Returns empty text unless sleep prevention is on with a deadline. A past deadline shows the
    /// expired text. Otherwise minutes are rounded up: 125.2 minutes left gives 126, shown as 2
    /// hours and 6 minutes, and 20 seconds left gives 1 minute.
    /// </summary>
    public string PreventSleepRemaining
    {
        get
        {
            if (!_settings.PreventSystemSleep || _settings.PreventSystemSleepUntilUtc is not { } until)
            {
                return string.Empty;
            }
            var remaining = until - _utcNow();
            if (remaining <= TimeSpan.Zero)
            {
                return Localizer.Get(UiStrings.PreventSleepRemainingFormat, UiStrings.SleepRemainingExpired);
            }
            var totalMinutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            var remainingText = hours <= 0
                ? $"{minutes}{UiStrings.MinutesSuffix}"
                : $"{hours}{UiStrings.HoursSuffix}{minutes}{UiStrings.MinutesSuffix}";
            return Localizer.Get(UiStrings.PreventSleepRemainingFormat, remainingText);
        }
    }

    public bool RestoreBrightnessAtStartup
    {
        get => _settings.RestoreBrightnessAtStartup;
        set
        {
            _settings.RestoreBrightnessAtStartup = value;
            Raise(nameof(RestoreBrightnessAtStartup));
        }
    }

    /// <summary>
    /// This and the following Show*Control toggles share one pattern: ignore no-op sets, write,
    /// raise, then call _settingsChanged so the main window can show or hide the control.
    /// </summary>
    public bool ShowDisplayScaleControl
    {
        get => _settings.ShowDisplayScaleControl;
        set
        {
            if (value == _settings.ShowDisplayScaleControl)
            {
                return;
            }
            _settings.ShowDisplayScaleControl = value;
            Raise(nameof(ShowDisplayScaleControl));
            _settingsChanged();
        }
    }

    public bool ShowRefreshRateControl
    {
        get => _settings.ShowRefreshRateControl;
        set
        {
            if (value == _settings.ShowRefreshRateControl)
            {
                return;
            }
            _settings.ShowRefreshRateControl = value;
            Raise(nameof(ShowRefreshRateControl));
            _settingsChanged();
        }
    }

    public bool ShowResolutionControl
    {
        get => _settings.ShowResolutionControl;
        set
        {
            if (value == _settings.ShowResolutionControl)
            {
                return;
            }
            _settings.ShowResolutionControl = value;
            Raise(nameof(ShowResolutionControl));
            _settingsChanged();
        }
    }

    /// <summary>
    /// Enabling requires confirmation. On refusal the stored value stays false, and the property is
    /// re-raised so a bound checkbox that already flipped reads the value back and unchecks.
    /// </summary>
    public bool ShowPowerControl
    {
        get => _settings.ShowPowerControl;
        set
        {
            if (value == _settings.ShowPowerControl)
            {
                return;
            }
            if (value && !_confirmEnablePowerControl())
            {
                Raise(nameof(ShowPowerControl));
                return;
            }
            _settings.ShowPowerControl = value;
            Raise(nameof(ShowPowerControl));
            _settingsChanged();
        }
    }

    public bool ShowSaturationControl
    {
        get => _settings.ShowSaturationControl;
        set
        {
            if (value == _settings.ShowSaturationControl)
            {
                return;
            }
            _settings.ShowSaturationControl = value;
            Raise(nameof(ShowSaturationControl));
            _settingsChanged();
        }
    }

    public bool ShowGammaControl
    {
        get => _settings.ShowGammaControl;
        set
        {
            if (value == _settings.ShowGammaControl)
            {
                return;
            }
            _settings.ShowGammaControl = value;
            Raise(nameof(ShowGammaControl));
            _settingsChanged();
        }
    }

    public bool ShowSetPrimaryControl
    {
        get => _settings.ShowSetPrimaryControl;
        set
        {
            if (value == _settings.ShowSetPrimaryControl)
            {
                return;
            }
            _settings.ShowSetPrimaryControl = value;
            Raise(nameof(ShowSetPrimaryControl));
            _settingsChanged();
        }
    }

    public bool ShowHdrControl
    {
        get => _settings.ShowHdrControl;
        set
        {
            if (value == _settings.ShowHdrControl)
            {
                return;
            }
            _settings.ShowHdrControl = value;
            Raise(nameof(ShowHdrControl));
            _settingsChanged();
        }
    }

    public bool ShowWindowsTopologyControl
    {
        get => _settings.ShowWindowsTopologyControl;
        set
        {
            if (value == _settings.ShowWindowsTopologyControl)
            {
                return;
            }
            _settings.ShowWindowsTopologyControl = value;
            Raise(nameof(ShowWindowsTopologyControl));
            _settingsChanged();
        }
    }

    public bool ShowChillControl
    {
        get => _settings.ShowChillControl;
        set
        {
            if (value == _settings.ShowChillControl)
            {
                return;
            }
            _settings.ShowChillControl = value;
            Raise(nameof(ShowChillControl));
            Raise(nameof(IsChillBrightnessPercentVisible));
            _settingsChanged();
        }
    }

    /// <summary>
    /// Values above 100 are capped: 150 becomes 100. Being unsigned, it has no lower bound to
    /// enforce. An unchanged result is ignored.
    /// </summary>
    public uint ChillBrightnessPercent
    {
        get => _settings.ChillBrightnessPercent;
        set
        {
            var clamped = Math.Min(value, 100u);
            if (clamped == _settings.ChillBrightnessPercent)
            {
                return;
            }
            _settings.ChillBrightnessPercent = clamped;
            Raise(nameof(ChillBrightnessPercent));
            _settingsChanged();
        }
    }

    /// <summary>
    /// Also raises IsFocusBrightnessPercentVisible, because that property simply mirrors this flag.
    /// </summary>
    public bool ShowFocusControl
    {
        get => _settings.ShowFocusControl;
        set
        {
            if (value == _settings.ShowFocusControl)
            {
                return;
            }
            _settings.ShowFocusControl = value;
            Raise(nameof(ShowFocusControl));
            Raise(nameof(IsFocusBrightnessPercentVisible));
            _settingsChanged();
        }
    }

    public uint FocusBrightnessPercent
    {
        get => _settings.FocusBrightnessPercent;
        set
        {
            var clamped = Math.Min(value, 100u);
            if (clamped == _settings.FocusBrightnessPercent)
            {
                return;
            }
            _settings.FocusBrightnessPercent = clamped;
            Raise(nameof(FocusBrightnessPercent));
            _settingsChanged();
        }
    }

    /// <summary>
    /// Also raises FocusLockMode, which is defined as the inverse of this flag.
    /// </summary>
    public bool FocusFollowCursor
    {
        get => _settings.FocusFollowCursor;
        set
        {
            if (value == _settings.FocusFollowCursor)
            {
                return;
            }
            _settings.FocusFollowCursor = value;
            Raise(nameof(FocusFollowCursor));
            Raise(nameof(FocusLockMode));
            _settingsChanged();
        }
    }

    /// <summary>
    /// Reads as the inverse of FocusFollowCursor. Only setting true has an effect, and it turns
    /// cursor following off; setting false is ignored.
    /// </summary>
    public bool FocusLockMode
    {
        get => !FocusFollowCursor;
        set
        {
            if (value)
            {
                FocusFollowCursor = false;
            }
        }
    }

    public bool IsFocusBrightnessPercentVisible => ShowFocusControl;
    public bool IsChillBrightnessPercentVisible => ShowChillControl;

    public bool CheckForUpdatesAutomatically
    {
        get => _settings.CheckForUpdatesAutomatically;
        set
        {
            _settings.CheckForUpdatesAutomatically = value;
            Raise(nameof(CheckForUpdatesAutomatically));
        }
    }

    public bool SendAnonymousUsageStats
    {
        get => _settings.SendAnonymousUsageStats;
        set
        {
            _settings.SendAnonymousUsageStats = value;
            Raise(nameof(SendAnonymousUsageStats));
        }
    }

    /// <summary>
    /// Status text of the last update check. It is excluded from autosave.
    /// </summary>
    public string UpdateCheckStatus
    {
        get => _updateCheckStatus;
        private set => Set(ref _updateCheckStatus, value, nameof(UpdateCheckStatus));
    }

    public bool NoSaturationSupportVisible => HasMonitors && !_hasReliableSaturationSupport;

    /// <summary>
    /// The enabled flag and both times are written without validation. Invalid times only block
    /// saving, through IsGlobalScheduleValid.
    /// </summary>
    public bool GlobalScheduleEnabled
    {
        get => _settings.GlobalScheduleEnabled;
        set
        {
            _settings.GlobalScheduleEnabled = value;
            Raise(nameof(GlobalScheduleEnabled));
        }
    }

    public string GlobalScheduleStart
    {
        get => _settings.GlobalScheduleStart;
        set
        {
            _settings.GlobalScheduleStart = value;
            Raise(nameof(GlobalScheduleStart));
            Raise(nameof(IsGlobalScheduleValid));
        }
    }

    public string GlobalScheduleEnd
    {
        get => _settings.GlobalScheduleEnd;
        set
        {
            _settings.GlobalScheduleEnd = value;
            Raise(nameof(GlobalScheduleEnd));
            Raise(nameof(IsGlobalScheduleValid));
        }
    }

    /// <summary>
    /// A disabled schedule always counts as valid. When enabled, both times must parse as exact
    /// two-digit 24-hour HH:mm: "07:30" passes, while "7:30" and "7:30 PM" fail.
    /// </summary>
    public bool IsGlobalScheduleValid =>
        !GlobalScheduleEnabled
        || (TimeOnly.TryParseExact(GlobalScheduleStart, "HH:mm", out _)
            && TimeOnly.TryParseExact(GlobalScheduleEnd, "HH:mm", out _));

    /// <summary>
    /// Clamped to 1..50 before storing: 0 becomes 1 and 80 becomes 50.
    /// </summary>
    public int HotkeyBrightnessStep
    {
        get => _settings.HotkeyBrightnessStep;
        set
        {
            _settings.HotkeyBrightnessStep = Math.Clamp(value, 1, 50);
            Raise(nameof(HotkeyBrightnessStep));
        }
    }

    public bool ShowOsd
    {
        get => _settings.ShowOsd;
        set
        {
            _settings.ShowOsd = value;
            Raise(nameof(ShowOsd));
        }
    }
    public ObservableCollection<HotkeyEditorViewModel> Hotkeys { get; }
    public ObservableCollection<ThemeOption> ThemeOptions { get; } = [];
    public ObservableCollection<LanguageOption> LanguageOptions { get; } = [];

    /// <summary>
    /// Looks up the option whose Value equals the stored theme. Because RefreshLocalization
    /// recreates the option objects, the lookup is by value rather than by instance, and the stored
    /// theme must be one of the three options or First throws.
    /// </summary>
    public ThemeOption SelectedTheme
    {
        get => ThemeOptions.First(option => option.Value == _settings.Theme);
        set
        {
            if (value is null)
            {
                return;
            }
            _settings.Theme = value.Value;
            Raise(nameof(SelectedTheme));
        }
    }

    /// <summary>
    /// Ignores null and the current language. Otherwise it switches the localizer first, because
    /// every following refresh reads localized strings. It then rebuilds options and asks each
    /// monitor, disconnected display, hotkey and preset editor to re-read its text. Hotkey
    /// warnings, KVM options, automation rows, the diagnostics view and the status line are
    /// regenerated, and SelectedLanguage is raised last, against the rebuilt option list.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => LanguageOptions.First(option => option.Value == _settings.Language);
        set
        {
            if (value is null || value.Value == _settings.Language)
            {
                return;
            }
            _settings.Language = value.Value;
            Localizer.ApplyLanguage(value.Value);
            RefreshLocalization();
            foreach (var monitor in Monitors)
            {
                monitor.RefreshLocalization();
            }
            foreach (var disconnected in DisconnectedDisplays)
            {
                disconnected.NotifyForgetLabelChanged();
            }
            foreach (var hotkey in Hotkeys)
            {
                hotkey.RefreshLocalization();
            }
            foreach (var preset in Presets)
            {
                preset.RefreshLocalization();
            }
            RefreshHotkeyConflicts();
            Raise(nameof(KvmHotkeyMonitorOptions));
            Raise(nameof(SelectedKvmHotkeyMonitor));
            Raise(nameof(KvmHotkeyInputOptions));
            Raise(nameof(SelectedKvmHotkeyInput));
            Automations.Rebuild(null);
            UpdatePresetCommands();
            CollectionViewSource.GetDefaultView(Diagnostics).Refresh();
            Status = HasMonitors
                ? Localizer.Get(UiStrings.MonitorsDetectedFormat, Monitors.Count)
                : Localizer.Get(UiStrings.WaitingForMonitors);
            _settingsChanged();
            Raise(nameof(SelectedLanguage));
        }
    }
    /// <summary>
    /// Automation idle monitoring is switched on only while the Automations section is showing, and
    /// off when leaving it.
    /// </summary>
    public SettingsSection SelectedSection
    {
        get => _selectedSection;
        set
        {
            if (!Set(ref _selectedSection, value, nameof(SelectedSection)))
            {
                return;
            }
            Automations?.SetIdleMonitoring(value == SettingsSection.Automations);
        }
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value, nameof(Status));
    }

    /// <summary>
    /// Changing the selection refreshes the hint flags and the move and identify commands, whose
    /// can-execute depends on the selected monitor's index.
    /// </summary>
    public MonitorEditorViewModel? SelectedMonitor
    {
        get => _selectedMonitor;
        set
        {
            if (!Set(ref _selectedMonitor, value, nameof(SelectedMonitor)))
            {
                return;
            }
            Raise(nameof(HasSelectedMonitor));
            Raise(nameof(ShowSelectMonitorHint));
            UpdateMonitorCommands();
        }
    }

    public bool HasSelectedMonitor => SelectedMonitor is not null;

    /// <summary>
    /// Changing the selection refreshes every preset command and the shortcut and automation
    /// summaries derived from the selected preset.
    /// </summary>
    public PresetEditorViewModel? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (!Set(ref _selectedPreset, value, nameof(SelectedPreset)))
            {
                return;
            }
            Raise(nameof(HasSelectedPreset));
            Raise(nameof(NoPresetSelected));
            Raise(nameof(SelectedPresetStartsAtLaunch));
            UpdatePresetCommands();
        }
    }

    public bool HasSelectedPreset => SelectedPreset is not null;

    public bool NoPresetSelected => SelectedPreset is null;

    /// <summary>
    /// AppSettings holds a single startup preset id. True stores the selected preset's id,
    /// replacing any other. False stores null. This name is on the autosave exclusion list, so the
    /// setter schedules the save explicitly.
    /// </summary>
    public bool SelectedPresetStartsAtLaunch
    {
        get => SelectedPreset is not null && _settings.StartupPresetId == SelectedPreset.Model.Id;
        set
        {
            if (SelectedPreset is null)
            {
                return;
            }

            var next = value ? SelectedPreset.Model.Id : (Guid?)null;
            if (_settings.StartupPresetId == next)
            {
                return;
            }

            _settings.StartupPresetId = next;
            Raise(nameof(SelectedPresetStartsAtLaunch));
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// Looks up the ApplyPresetHotkeyAction binding for the selected preset and formats its gesture
    /// for display, or shows the no-shortcut text when none is bound.
    /// </summary>
    public string SelectedPresetShortcutSummary
    {
        get
        {
            if (SelectedPreset is null)
            {
                return string.Empty;
            }
            var gesture = PresetHotkeyGesture(SelectedPreset.Model.Id);
            return !string.IsNullOrWhiteSpace(gesture)
                ? Localizer.Get(UiStrings.ShortcutAssignedFormat, Adapters.HotkeyText.ToDisplayText(gesture))
                : Localizer.Get(UiStrings.ShortcutNone);
        }
    }

    public bool HasSelectedPresetShortcut => SelectedPreset is not null
        && !string.IsNullOrWhiteSpace(PresetHotkeyGesture(SelectedPreset.Model.Id));

    public string SelectedPresetShortcutActionLabel => Localizer.Get(HasSelectedPresetShortcut
        ? UiStrings.ViewAction
        : UiStrings.SetUpAction);

    /// <summary>
    /// Automation rows whose automation applies the selected preset. The sequence is re-evaluated
    /// on each access, so the count and the names always reflect the current rows.
    /// </summary>
    private IEnumerable<AutomationRowViewModel> SelectedPresetAutomationRows =>
        SelectedPreset is not null && Automations is not null
            ? Automations.Rows.Where(row => row.Automation?.PresetId == SelectedPreset.Model.Id)
            : Array.Empty<AutomationRowViewModel>();

    public int SelectedPresetAutomationCount => SelectedPresetAutomationRows.Count();

    public bool HasSelectedPresetAutomations => SelectedPresetAutomationCount > 0;

    /// <summary>
    /// Uses three strings so singular and plural read correctly: 0 gives the none text, 1 the
    /// single text, and 3 the count format with 3.
    /// </summary>
    public string SelectedPresetAutomationSummary
    {
        get
        {
            var count = SelectedPresetAutomationCount;
            return count switch
            {
                0 => Localizer.Get(UiStrings.NoPresetAutomations),
                1 => Localizer.Get(UiStrings.OnePresetAutomation),
                _ => Localizer.Get(UiStrings.PresetAutomationCountFormat, count)
            };
        }
    }

    /// <summary>
    /// One subject per line, with duplicates removed case-insensitively under the current culture,
    /// so two automations with the same subject appear once.
    /// </summary>
    public string SelectedPresetAutomationNames => string.Join(
        Environment.NewLine,
        SelectedPresetAutomationRows
            .Select(row => row.Subject)
            .Distinct(StringComparer.CurrentCultureIgnoreCase));
    public RelayCommand ViewSelectedPresetShortcutCommand { get; }
    public RelayCommand ViewSelectedPresetAutomationsCommand { get; }
    public AsyncRelayCommand TestSelectedPresetCommand { get; }
    public RelayCommand CaptureOpenWindowsCommand { get; }
    public RelayCommand CaptureAllWithWindowsCommand { get; }
    public RelayCommand AddPresetCommand { get; }
    public RelayCommand DuplicatePresetCommand { get; }
    public RelayCommand DeletePresetCommand { get; }
    public RelayCommand MovePresetUpCommand { get; }
    public RelayCommand MovePresetDownCommand { get; }
    public RelayCommand MoveMonitorUpCommand { get; }
    public RelayCommand MoveMonitorDownCommand { get; }
    public AsyncRelayCommand ExportDiagnosticsCommand { get; }
    public AsyncRelayCommand ExportSettingsCommand { get; }
    public AsyncRelayCommand ImportSettingsCommand { get; }
    public AsyncRelayCommand ResetSettingsCommand { get; }
    public AsyncRelayCommand CheckForUpdatesCommand { get; }
    public AsyncRelayCommand RefreshDisplaysCommand { get; }
    public RelayCommand IdentifyDisplaysCommand { get; }

    public SettingsViewModel(
        AppSettings settings,
        IEnumerable<MonitorItemViewModel> monitorItems,
        ISettingsStore store,
        IMonitorControlService control,
        IStartupService startup,
        ILocalLog log,
        Action settingsChanged,
        Func<Task<string?>> exportDiagnostics,
        Func<Task<string?>>? exportSettings = null,
        Func<Task<bool>>? importSettings = null,
        Func<bool>? confirmReset = null,
        Func<bool>? confirmEnablePowerControl = null,
        Func<Task<UpdateInfo?>>? checkForUpdates = null,
        Action? identifyDisplays = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeZoneInfo? timeZone = null,
        Func<string, bool>? confirmDeletePreset = null,
        Func<Task<SettingsDisplayRefreshResult>>? refreshDisplays = null,
        bool isDetecting = true,
        IApplicationProcessProvider? applicationProcessProvider = null,
        IApplicationLayerController? applicationLayerController = null,
        Action? autoSaveScheduled = null,
        string? brandingVersion = null,
        Func<string, bool>? confirmForgetDisconnectedDisplay = null,
        Func<bool>? mainIsDetecting = null,
        Func<IReadOnlyCollection<string>>? mainActiveDisplayIds = null,
        Func<string, uint?>? chillBaselineBrightness = null,
        Func<Preset, Task>? applyPreset = null,
        Func<IReadOnlyCollection<string>>? getFailedHotkeyGestures = null,
        Func<IReadOnlyList<CapturedWindowPlacement>>? captureOpenWindows = null)
    {
        // Fields are assigned first because later steps such as RefreshLocalization, the Hotkeys
        // delegates and UpdateMonitors read them. Without the main-window callbacks, detection is
        // reported as idle and no display as active.
        ApplicationVersion = brandingVersion ?? AppVersionInfo.GetDisplayVersion();
        _settings = settings;
        _store = store;
        _control = control;
        _startup = startup;
        _log = log;
        _settingsChanged = settingsChanged;
        _mainIsDetecting = mainIsDetecting ?? (() => false);
        _mainActiveDisplayIds = mainActiveDisplayIds ?? (() => Array.Empty<string>());
        _chillBaselineBrightness = chillBaselineBrightness;
        _applyPreset = applyPreset;
        _getFailedHotkeyGestures = getFailedHotkeyGestures;
        _captureOpenWindows = captureOpenWindows;
        _exportDiagnostics = exportDiagnostics;
        // The default export and import callbacks report cancellation: a null path and false
        // respectively.
        _exportSettings = exportSettings ?? (() => Task.FromResult<string?>(null));
        _importSettings = importSettings ?? (() => Task.FromResult(false));
        _checkForUpdates = checkForUpdates;
        _applicationProcessProvider = applicationProcessProvider;
        _applicationLayerController = applicationLayerController;
        _autoSaveScheduled = autoSaveScheduled;
        _identifyDisplays = identifyDisplays;
        _refreshDisplays = refreshDisplays;
        _isDetecting = isDetecting;
        _status = Localizer.Get(UiStrings.StatusInitial);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _timeZone = timeZone ?? TimeZoneInfo.Local;
        // The timers are created before RefreshLocalization and UpdateSleepTimer, which may start
        // the countdown immediately when a deadline is stored.
        _settingsDeferred = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _settingsDeferred.Tick += OnAutoSaveTimerTick;
        _preventSleepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _preventSleepTimer.Tick += OnPreventSleepTimerTick;
        // RefreshLocalization builds the prevent-sleep options first. SyncPreventSleepMode returns
        // early while that list is empty, so this order is required.
        RefreshLocalization();
        SyncPreventSleepMode();
        UpdateSleepTimer();
        // Without injected confirmations, each check opens a ConfirmDialogWindow with localized
        // title and buttons. The delete and forget variants take the message built by the caller.
        _confirmReset = confirmReset ?? (() => ConfirmDialogWindow.Ask(
            Localizer.Get(UiStrings.ResetSettingsTitle),
            Localizer.Get(UiStrings.ResetSettingsMessage),
            Localizer.Get(UiStrings.ContinueButton),
            Localizer.Get(UiStrings.CancelButton),
            true));
        _confirmDeletePreset = confirmDeletePreset ?? (message => ConfirmDialogWindow.Ask(
            Localizer.Get(UiStrings.DeletePresetTitle),
            message,
            Localizer.Get(UiStrings.RemoveButton),
            Localizer.Get(UiStrings.CancelButton),
            false));
        _confirmForgetDisconnectedDisplay = confirmForgetDisconnectedDisplay ?? (message => ConfirmDialogWindow.Ask(
            Localizer.Get(UiStrings.ForgetDisplayTitle),
            message,
            Localizer.Get(UiStrings.RemoveButton),
            Localizer.Get(UiStrings.CancelButton),
            false));
        _confirmEnablePowerControl = confirmEnablePowerControl ?? (() => ConfirmDialogWindow.Ask(
            Localizer.Get(UiStrings.EnablePowerControlTitle),
            Localizer.Get(UiStrings.EnablePowerControlMessage),
            Localizer.Get(UiStrings.ContinueButton),
            Localizer.Get(UiStrings.CancelButton),
            false));
        // Diagnostics is the log's recent-entries list itself, so the view shows new entries as
        // the log produces them.
        Diagnostics = log.Recent;
        // Five fixed global hotkey editors. Each reads and writes its binding in
        // _settings.HotkeyBindings through GetHotkeyGesture and SetHotkeyGesture. The two
        // brightness editors match and create only bindings aimed at all connected displays, so
        // other brightness bindings with other targets are left alone.
        Hotkeys =
        [
            new HotkeyEditorViewModel(
                UiStrings.GlobalBrightnessUpHotkey,
                () => GetHotkeyGesture<BrightnessUpHotkeyAction>(HotkeyBindingSettings.HasExactAllConnectedTarget),
                g => SetHotkeyGesture(g, () => new BrightnessUpHotkeyAction(), HotkeyBindingSettings.HasExactAllConnectedTarget, () => new AllConnectedTarget()),
                HotkeyActionKind.Brightness),
            new HotkeyEditorViewModel(
                UiStrings.GlobalBrightnessDownHotkey,
                () => GetHotkeyGesture<BrightnessDownHotkeyAction>(HotkeyBindingSettings.HasExactAllConnectedTarget),
                g => SetHotkeyGesture(g, () => new BrightnessDownHotkeyAction(), HotkeyBindingSettings.HasExactAllConnectedTarget, () => new AllConnectedTarget()),
                HotkeyActionKind.Brightness),
            new HotkeyEditorViewModel(
                UiStrings.ShowHideKvmHotkey,
                () => GetHotkeyGesture<ToggleWindowHotkeyAction>(),
                g => SetHotkeyGesture(g, () => new ToggleWindowHotkeyAction()),
                HotkeyActionKind.ToggleWindow),
            new HotkeyEditorViewModel(
                UiStrings.ToggleLockFocus,
                () => GetHotkeyGesture<ToggleFocusHotkeyAction>(),
                g => SetHotkeyGesture(g, () => new ToggleFocusHotkeyAction()),
                HotkeyActionKind.ToggleWindow),
            new HotkeyEditorViewModel(
                UiStrings.ToggleWindowSwitching,
                () => GetHotkeyGesture<ToggleKvmHotkeyAction>(),
                g => SetHotkeyGesture(g, () => new ToggleKvmHotkeyAction()),
                HotkeyActionKind.ToggleWindow)
        ];
        // Commands are created before UpdateMonitors runs, because UpdateMonitorCommands and
        // UpdatePresetCommands raise can-execute changes on them.
        AddPresetCommand = new RelayCommand(AddPreset, null);
        TestSelectedPresetCommand = new AsyncRelayCommand(TestSelectedPresetAsync, () => SelectedPreset is not null && _applyPreset is not null);
        CaptureOpenWindowsCommand = new RelayCommand(CaptureOpenWindows, () => SelectedPreset is not null && _captureOpenWindows is not null);
        CaptureAllWithWindowsCommand = new RelayCommand(CaptureAllWithWindows, () => SelectedPreset is not null && _captureOpenWindows is not null);
        DuplicatePresetCommand = new RelayCommand(DuplicatePreset, () => SelectedPreset is not null);
        DeletePresetCommand = new RelayCommand(DeletePreset, () => SelectedPreset is not null);
        ViewSelectedPresetShortcutCommand = new RelayCommand(() => SelectedSection = SettingsSection.Shortcuts, () => SelectedPreset is not null);
        ViewSelectedPresetAutomationsCommand = new RelayCommand(
            ViewSelectedPresetAutomations,
            () => SelectedPreset is not null && Automations is not null && Automations.HasProjectedReference(SelectedPreset.Model.Id));
        MovePresetUpCommand = new RelayCommand(() => MovePreset(-1), () => SelectedPreset is not null);
        MovePresetDownCommand = new RelayCommand(() => MovePreset(1), () => SelectedPreset is not null);
        MoveMonitorUpCommand = new RelayCommand(() => MoveMonitor(-1), CanMoveMonitorUp);
        MoveMonitorDownCommand = new RelayCommand(() => MoveMonitor(1), CanMoveMonitorDown);
        ExportDiagnosticsCommand = new AsyncRelayCommand(ExportDiagnosticsAsync, null);
        ExportSettingsCommand = new AsyncRelayCommand(ExportSettingsAsync, null);
        ImportSettingsCommand = new AsyncRelayCommand(ImportSettingsAsync, null);
        ResetSettingsCommand = new AsyncRelayCommand(ResetSettingsAsync, null);
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync, () => _checkForUpdates is not null);
        RefreshDisplaysCommand = new AsyncRelayCommand(RefreshDisplaysAsync, () => _refreshDisplays is not null);
        IdentifyDisplaysCommand = new RelayCommand(() => _identifyDisplays?.Invoke(), () => HasMonitors && _identifyDisplays is not null);
        // Reconciles the initial monitor list. Detection counts as complete only when the caller
        // says it is no longer detecting. Automations is still null here, so its refresh calls are
        // skipped.
        UpdateMonitors(monitorItems, !isDetecting);
        // With no monitors, UpdateMonitorsCore never loads presets, so they are loaded here. With
        // monitors, it already loaded them because Presets was empty.
        if (!HasMonitors)
        {
            LoadPresets(settings.Presets);
            Status = Localizer.Get(UiStrings.WaitingForMonitors);
        }
        // Created after the monitors. The lambdas give it a live view of Monitors and the
        // detection flag rather than a copy.
        Automations = new AutomationsViewModel(
            _settings,
            () => Monitors.ToArray(),
            () => IsDetecting,
            OnAutomationsChanged,
            null,
            _applicationProcessProvider,
            _applicationLayerController);
        Automations.SetIdleMonitoring(SelectedSection == SettingsSection.Automations);
        UpdatePresetCommands();
        UpdateMonitorCommands();
        // The initial editors were added before any collection handler existed, so each one is
        // tracked explicitly here.
        foreach (var hotkey in Hotkeys)
        {
            TrackPropertyChanged(hotkey);
        }
        foreach (var monitor in Monitors)
        {
            TrackMonitor(monitor);
        }
        foreach (var preset in Presets)
        {
            TrackPreset(preset);
        }
        RefreshHotkeyConflicts();
        // The collection and self handlers are attached last, so the population and the raises
        // done during construction never reach OnOwnPropertyChanged or the collection handlers.
        _monitorsChangedHandler = OnMonitorsCollectionChanged;
        Monitors.CollectionChanged += _monitorsChangedHandler;
        _presetsChangedHandler = OnPresetsCollectionChanged;
        Presets.CollectionChanged += _presetsChangedHandler;
        _ownPropertyChangedHandler = OnOwnPropertyChanged;
        PropertyChanged += _ownPropertyChangedHandler;
    }

    /// <summary>
    /// Debounces saving. Restarting the timer means edits at 0, 300 and 500 ms produce a single
    /// save about 600 ms after the last edit. It does nothing while _isInitializing is set.
    /// </summary>
    private void ScheduleAutoSave()
    {
        if (_isInitializing)
        {
            return;
        }
        _autoSaveScheduled?.Invoke();
        _settingsDeferred.Stop();
        _settingsDeferred.Start();
    }

    /// <summary>
    /// Cancels any pending debounced save and writes immediately, so an explicit save is not
    /// followed by a redundant timed one.
    /// </summary>
    internal Task SaveNowAsync()
    {
        _settingsDeferred.Stop();
        return SaveSettingsAsync();
    }

    /// <summary>
    /// Subscribes once per source. The delegate captures the source so OnNestedPropertyChanged
    /// knows which editor raised the event, and it is stored so UntrackPropertyChanged can remove
    /// it.
    /// </summary>
    private void TrackPropertyChanged(INotifyPropertyChanged source)
    {
        if (_nestedPropertyHandlers.ContainsKey(source))
        {
            return;
        }
        PropertyChangedEventHandler handler = (_, e) => OnNestedPropertyChanged(source, e);
        _nestedPropertyHandlers.Add(source, handler);
        source.PropertyChanged += handler;
    }

    /// <summary>
    /// Hotkey editors recompute conflict warnings for every property except two view-state names,
    /// which return without saving. Transient monitor properties are also dropped. Every other
    /// nested change schedules an autosave.
    /// </summary>
    private void OnNestedPropertyChanged(INotifyPropertyChanged source, PropertyChangedEventArgs e)
    {
        if (source is HotkeyEditorViewModel)
        {
            if (e.PropertyName == UiStrings.HotkeyViewStateProperty1 || e.PropertyName == UiStrings.HotkeyViewStateProperty2)
            {
                return;
            }
            RefreshHotkeyConflicts();
        }
        if (source is MonitorEditorViewModel && e.PropertyName is not null && MonitorTransientProperties.Contains(e.PropertyName))
        {
            return;
        }
        ScheduleAutoSave();
    }

    private void UntrackPropertyChanged(INotifyPropertyChanged source)
    {
        if (!_nestedPropertyHandlers.Remove(source, out var handler))
        {
            return;
        }
        source.PropertyChanged -= handler;
    }

    /// <summary>
    /// Returns at once if the monitor is already tracked. Otherwise it hooks the monitor, every
    /// current input and feature, and both child collections. The per-monitor sets are created
    /// before the loops because TrackMonitorInput and TrackMonitorFeature index into them.
    /// </summary>
    private void TrackMonitor(MonitorEditorViewModel monitor)
    {
        if (!_monitorCollectionHandlers.Add(monitor))
        {
            return;
        }
        TrackPropertyChanged(monitor);
        _monitorInputPropertyHandlers[monitor] = [];
        foreach (var input in monitor.Inputs)
        {
            TrackMonitorInput(monitor, input);
        }
        // Collection changes adjust the tracked children and then schedule a save, because adding
        // or removing an input or feature is itself an edit.
        NotifyCollectionChangedEventHandler inputsHandler = (_, e) =>
        {
            OnMonitorInputsChanged(monitor, e);
            ScheduleAutoSave();
        };
        _monitorInputCollectionHandlers[monitor] = inputsHandler;
        monitor.Inputs.CollectionChanged += inputsHandler;
        _monitorFeaturePropertyHandlers[monitor] = [];
        foreach (var feature in monitor.Features)
        {
            TrackMonitorFeature(monitor, feature);
        }
        NotifyCollectionChangedEventHandler featuresHandler = (_, e) =>
        {
            OnMonitorFeaturesChanged(monitor, e);
            ScheduleAutoSave();
        };
        _monitorFeatureCollectionHandlers[monitor] = featuresHandler;
        monitor.Features.CollectionChanged += featuresHandler;
    }

    /// <summary>
    /// Detaches the live monitor even when the editor was never tracked. Then it removes the
    /// collection handlers, the child handlers and finally the monitor's own handler, using the
    /// exact delegates stored when tracking.
    /// </summary>
    private void UntrackMonitor(MonitorEditorViewModel monitor)
    {
        monitor.DetachLiveMonitor();
        if (!_monitorCollectionHandlers.Remove(monitor))
        {
            return;
        }
        if (_monitorInputCollectionHandlers.Remove(monitor, out var inputsHandler))
        {
            monitor.Inputs.CollectionChanged -= inputsHandler;
        }
        if (_monitorFeatureCollectionHandlers.Remove(monitor, out var featuresHandler))
        {
            monitor.Features.CollectionChanged -= featuresHandler;
        }
        if (_monitorInputPropertyHandlers.Remove(monitor, out var inputs))
        {
            foreach (var input in inputs)
            {
                UntrackPropertyChanged(input);
            }
        }
        if (_monitorFeaturePropertyHandlers.Remove(monitor, out var features))
        {
            foreach (var feature in features)
            {
                UntrackPropertyChanged(feature);
            }
        }
        UntrackPropertyChanged(monitor);
    }

    /// <summary>
    /// Requires the monitor's entry in _monitorInputPropertyHandlers, which TrackMonitor creates.
    /// The set's Add result prevents double subscription.
    /// </summary>
    private void TrackMonitorInput(MonitorEditorViewModel monitor, InputEditorViewModel input)
    {
        if (_monitorInputPropertyHandlers[monitor].Add(input))
        {
            TrackPropertyChanged(input);
        }
    }

    private void TrackMonitorFeature(MonitorEditorViewModel monitor, FeatureToggleViewModel feature)
    {
        if (_monitorFeaturePropertyHandlers[monitor].Add(feature))
        {
            TrackPropertyChanged(feature);
        }
    }

    /// <summary>
    /// A Replace runs both branches: old items are untracked and new ones tracked. A Reset carries
    /// no old items, so every recorded input is untracked and the current contents are tracked
    /// again.
    /// </summary>
    private void OnMonitorInputsChanged(MonitorEditorViewModel monitor, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && e.OldItems is not null)
        {
            foreach (InputEditorViewModel input in e.OldItems)
            {
                _monitorInputPropertyHandlers[monitor].Remove(input);
                UntrackPropertyChanged(input);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && e.NewItems is not null)
        {
            foreach (InputEditorViewModel input in e.NewItems)
            {
                TrackMonitorInput(monitor, input);
            }
        }
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var input in _monitorInputPropertyHandlers[monitor].ToArray())
            {
                UntrackPropertyChanged(input);
            }
            _monitorInputPropertyHandlers[monitor].Clear();
            foreach (var input in monitor.Inputs)
            {
                TrackMonitorInput(monitor, input);
            }
        }
    }

    /// <summary>
    /// Same bookkeeping as OnMonitorInputsChanged, applied to the monitor's feature toggles.
    /// </summary>
    private void OnMonitorFeaturesChanged(MonitorEditorViewModel monitor, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && e.OldItems is not null)
        {
            foreach (FeatureToggleViewModel feature in e.OldItems)
            {
                _monitorFeaturePropertyHandlers[monitor].Remove(feature);
                UntrackPropertyChanged(feature);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && e.NewItems is not null)
        {
            foreach (FeatureToggleViewModel feature in e.NewItems)
            {
                TrackMonitorFeature(monitor, feature);
            }
        }
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var feature in _monitorFeaturePropertyHandlers[monitor].ToArray())
            {
                UntrackPropertyChanged(feature);
            }
            _monitorFeaturePropertyHandlers[monitor].Clear();
            foreach (var feature in monitor.Features)
            {
                TrackMonitorFeature(monitor, feature);
            }
        }
    }

    /// <summary>
    /// Tracks the preset's own properties, its hotkey editor, each assignment with its features,
    /// and the Assignments collection. The preset uses dedicated tables rather than
    /// _nestedPropertyHandlers, because its events go to dedicated handlers.
    /// </summary>
    private void TrackPreset(PresetEditorViewModel preset)
    {
        if (!_presetCollectionHandlers.Add(preset))
        {
            return;
        }
        PropertyChangedEventHandler presetHandler = (_, e) => OnPresetPropertyChanged(preset, e);
        _presetPropertyHandlers[preset] = presetHandler;
        preset.PropertyChanged += presetHandler;
        PropertyChangedEventHandler hotkeyHandler = (_, e) => OnPresetHotkeyPropertyChanged(e);
        _presetHotkeyPropertyHandlers[preset] = hotkeyHandler;
        preset.Hotkey.PropertyChanged += hotkeyHandler;
        var assignments = _presetAssignmentPropertyHandlers[preset] = [];
        foreach (var assignment in preset.Assignments)
        {
            assignments.Add(assignment);
            TrackAssignment(assignment);
        }
        NotifyCollectionChangedEventHandler assignmentsHandler = (_, e) =>
        {
            OnPresetAssignmentsChanged(preset, e);
            ScheduleAutoSave();
        };
        _presetAssignmentCollectionHandlers[preset] = assignmentsHandler;
        preset.Assignments.CollectionChanged += assignmentsHandler;
    }

    /// <summary>
    /// Six view-state names are ignored. A name edit is written to the model at once, trimmed, with
    /// blank replaced by the localized unnamed text: "  Work " becomes "Work". Automation rows are
    /// rebuilt so they show the new name.
    /// </summary>
    private void OnPresetPropertyChanged(PresetEditorViewModel preset, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        if (name == UiStrings.PresetViewStateProperty1
            || name == UiStrings.PresetViewStateProperty2
            || name == UiStrings.PresetViewStateProperty3
            || name == UiStrings.PresetViewStateProperty4
            || name == UiStrings.PresetViewStateProperty5
            || name == UiStrings.PresetViewStateProperty6)
        {
            return;
        }
        if (e.PropertyName == nameof(PresetEditorViewModel.Name))
        {
            preset.Model.Name = string.IsNullOrWhiteSpace(preset.Name)
                ? Localizer.Get(UiStrings.UnnamedPreset)
                : preset.Name.Trim();
            Automations?.Rebuild(null);
        }
        ScheduleAutoSave();
    }

    /// <summary>
    /// A gesture change affects the shortcut summary, conflict warnings across all editors and the
    /// persisted bindings, so all three are refreshed. View-state names are skipped.
    /// </summary>
    private void OnPresetHotkeyPropertyChanged(PropertyChangedEventArgs e)
    {
        if (e.PropertyName == UiStrings.HotkeyViewStateProperty1 || e.PropertyName == UiStrings.HotkeyViewStateProperty2)
        {
            return;
        }
        UpdatePresetCommands();
        RefreshHotkeyConflicts();
        ScheduleAutoSave();
    }

    /// <summary>
    /// The global set ensures an assignment is subscribed once. Its feature set is created before
    /// the loop because TrackAssignmentFeature indexes into it.
    /// </summary>
    private void TrackAssignment(PresetAssignmentViewModel assignment)
    {
        if (!_trackedPresetAssignments.Add(assignment))
        {
            return;
        }
        TrackPropertyChanged(assignment);
        _presetFeaturePropertyHandlers[assignment] = [];
        foreach (var feature in assignment.Features)
        {
            TrackAssignmentFeature(assignment, feature);
        }
        NotifyCollectionChangedEventHandler featuresHandler = (_, e) =>
        {
            OnAssignmentFeaturesChanged(assignment, e);
            ScheduleAutoSave();
        };
        _presetAssignmentFeatureCollectionHandlers[assignment] = featuresHandler;
        assignment.Features.CollectionChanged += featuresHandler;
    }

    /// <summary>
    /// Removes the preset, hotkey and collection handlers first, then untracks each assignment
    /// recorded for the preset along with its features.
    /// </summary>
    private void UntrackPreset(PresetEditorViewModel preset)
    {
        if (!_presetCollectionHandlers.Remove(preset))
        {
            return;
        }
        if (_presetPropertyHandlers.Remove(preset, out var presetHandler))
        {
            preset.PropertyChanged -= presetHandler;
        }
        if (_presetHotkeyPropertyHandlers.Remove(preset, out var hotkeyHandler))
        {
            preset.Hotkey.PropertyChanged -= hotkeyHandler;
        }
        if (_presetAssignmentCollectionHandlers.Remove(preset, out var assignmentsHandler))
        {
            preset.Assignments.CollectionChanged -= assignmentsHandler;
        }
        if (_presetAssignmentPropertyHandlers.Remove(preset, out var assignments))
        {
            foreach (var assignment in assignments)
            {
                UntrackAssignment(assignment);
            }
        }
    }

    /// <summary>
    /// Does nothing for an assignment that is not tracked. Otherwise it detaches the Features
    /// handler, each feature's handler and the assignment's own handler.
    /// </summary>
    private void UntrackAssignment(PresetAssignmentViewModel assignment)
    {
        if (!_trackedPresetAssignments.Remove(assignment))
        {
            return;
        }
        if (_presetAssignmentFeatureCollectionHandlers.Remove(assignment, out var featuresHandler))
        {
            assignment.Features.CollectionChanged -= featuresHandler;
        }
        if (_presetFeaturePropertyHandlers.Remove(assignment, out var features))
        {
            foreach (var feature in features)
            {
                UntrackPropertyChanged(feature);
            }
        }
        UntrackPropertyChanged(assignment);
    }

    private void TrackAssignmentFeature(PresetAssignmentViewModel assignment, PresetFeatureViewModel feature)
    {
        if (_presetFeaturePropertyHandlers[assignment].Add(feature))
        {
            TrackPropertyChanged(feature);
        }
    }

    /// <summary>
    /// On Reset, only assignments no longer in the collection are untracked. The current ones are
    /// then added again; the set and TrackAssignment ignore those already tracked, so survivors
    /// keep one subscription.
    /// </summary>
    private void OnPresetAssignmentsChanged(PresetEditorViewModel preset, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && e.OldItems is not null)
        {
            foreach (PresetAssignmentViewModel assignment in e.OldItems)
            {
                _presetAssignmentPropertyHandlers[preset].Remove(assignment);
                UntrackAssignment(assignment);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && e.NewItems is not null)
        {
            foreach (PresetAssignmentViewModel assignment in e.NewItems)
            {
                _presetAssignmentPropertyHandlers[preset].Add(assignment);
                TrackAssignment(assignment);
            }
        }
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var assignment in _presetAssignmentPropertyHandlers[preset].ToArray())
            {
                if (!preset.Assignments.Contains(assignment))
                {
                    _presetAssignmentPropertyHandlers[preset].Remove(assignment);
                    UntrackAssignment(assignment);
                }
            }
            foreach (var assignment in preset.Assignments)
            {
                _presetAssignmentPropertyHandlers[preset].Add(assignment);
                TrackAssignment(assignment);
            }
        }
    }

    /// <summary>
    /// Same scheme for features within one assignment. Reset keeps features that are still present
    /// and tracks any new ones.
    /// </summary>
    private void OnAssignmentFeaturesChanged(PresetAssignmentViewModel assignment, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && e.OldItems is not null)
        {
            foreach (PresetFeatureViewModel feature in e.OldItems)
            {
                _presetFeaturePropertyHandlers[assignment].Remove(feature);
                UntrackPropertyChanged(feature);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && e.NewItems is not null)
        {
            foreach (PresetFeatureViewModel feature in e.NewItems)
            {
                TrackAssignmentFeature(assignment, feature);
            }
        }
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var feature in _presetFeaturePropertyHandlers[assignment].ToArray())
            {
                if (!assignment.Features.Contains(feature))
                {
                    _presetFeaturePropertyHandlers[assignment].Remove(feature);
                    UntrackPropertyChanged(feature);
                }
            }
            foreach (var feature in assignment.Features)
            {
                TrackAssignmentFeature(assignment, feature);
            }
        }
    }

    /// <summary>
    /// Recreates the theme and language options with freshly localized labels: three themes and
    /// seven languages. The selected-option getters match by value, so raising them makes bindings
    /// pick the new instances. The prevent-sleep options are rebuilt here as well.
    /// </summary>
    private void RefreshLocalization()
    {
        ThemeOptions.Clear();
        ThemeOptions.Add(new ThemeOption(AppTheme.System, Localizer.Get(UiStrings.ThemeSystem)));
        ThemeOptions.Add(new ThemeOption(AppTheme.Light, Localizer.Get(UiStrings.ThemeLight)));
        ThemeOptions.Add(new ThemeOption(AppTheme.Dark, Localizer.Get(UiStrings.ThemeDark)));
        LanguageOptions.Clear();
        LanguageOptions.Add(new LanguageOption(AppLanguage.System, Localizer.Get(UiStrings.LanguageSystem)));
        LanguageOptions.Add(new LanguageOption(AppLanguage.English, Localizer.Get(UiStrings.LanguageEnglish)));
        LanguageOptions.Add(new LanguageOption(AppLanguage.German, Localizer.Get(UiStrings.LanguageGerman)));
        LanguageOptions.Add(new LanguageOption(AppLanguage.French, Localizer.Get(UiStrings.LanguageFrench)));
        LanguageOptions.Add(new LanguageOption(AppLanguage.Spanish, Localizer.Get(UiStrings.LanguageSpanish)));
        LanguageOptions.Add(new LanguageOption(AppLanguage.Italian, Localizer.Get(UiStrings.LanguageItalian)));
        LanguageOptions.Add(new LanguageOption(AppLanguage.Portuguese, Localizer.Get(UiStrings.LanguagePortuguese)));
        Raise(nameof(ThemeOptions));
        Raise(nameof(SelectedTheme));
        Raise(nameof(LanguageOptions));
        Raise(nameof(SelectedLanguage));
        BuildPreventSleepModeOptions();
    }

    /// <summary>
    /// Keeps the current mode across a rebuild. On the first build it derives the mode from
    /// settings instead. The field is written directly so the rebuild never calls
    /// ApplyPreventSleepMode and never alters the stored deadline.
    /// </summary>
    private void BuildPreventSleepModeOptions()
    {
        var selectedKey = _selectedPreventSleepMode?.Key ?? GetCurrentPreventSleepModeKey();
        PreventSleepModeOptions.Clear();
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.Off, Localizer.Get(UiStrings.PreventSleepOffLabel), null));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.Indefinite, Localizer.Get(UiStrings.PreventSleepIndefiniteLabel), null));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.ThirtyMinutes, Localizer.Get(UiStrings.PreventSleep30MinutesLabel), TimeSpan.FromMinutes(30)));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.OneHour, Localizer.Get(UiStrings.PreventSleep1HourLabel), TimeSpan.FromHours(1)));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.TwoHours, Localizer.Get(UiStrings.PreventSleep2HoursLabel), TimeSpan.FromHours(2)));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.UntilLocalTime, Localizer.Get(UiStrings.PreventSleepUntilTimeLabel), null));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(PreventSleepMode.CustomDuration, Localizer.Get(UiStrings.PreventSleepCustomLabel), null));
        _selectedPreventSleepMode = PreventSleepModeOptions.First(option => option.Key == selectedKey);
        Raise(nameof(PreventSleepModeOptions));
        Raise(nameof(SelectedPreventSleepMode));
        Raise(nameof(IsPreventSleepUntilTimeVisible));
        Raise(nameof(IsPreventSleepCustomDurationVisible));
        Raise("PreventSystemSleepStatus");
        Raise(nameof(PreventSleepRemaining));
    }

    /// <summary>
    /// Any stored deadline maps to Until-local-time, so a 30-minute or custom choice re-derived
    /// later by SyncPreventSleepMode shows as Until time, with that deadline as the time.
    /// </summary>
    private string GetCurrentPreventSleepModeKey()
    {
        if (_settings.PreventSystemSleep)
        {
            return _settings.PreventSystemSleepUntilUtc.HasValue
                ? PreventSleepMode.UntilLocalTime
                : PreventSleepMode.Indefinite;
        }
        return PreventSleepMode.Off;
    }

    /// <summary>
    /// A no-op before the option list exists. Fields are written without raising, so callers raise
    /// afterwards. The time box shows the deadline in the configured zone or, with none, now plus
    /// an hour: at 14:20 UTC in a UTC+2 zone it shows "17:20".
    /// </summary>
    private void SyncPreventSleepMode()
    {
        if (PreventSleepModeOptions.Count == 0)
        {
            return;
        }
        _selectedPreventSleepMode = PreventSleepModeOptions.First(option => option.Key == GetCurrentPreventSleepModeKey());
        var localUntil = _settings.PreventSystemSleepUntilUtc is { } until
            ? TimeZoneInfo.ConvertTime(until, _timeZone)
            : TimeZoneInfo.ConvertTime(_utcNow().AddHours(1), _timeZone);
        _preventSleepUntilLocalTime = $"{localUntil:HH:mm}";
    }

    /// <summary>
    /// Translates the chosen mode into the two settings fields. Off and Indefinite clear the
    /// deadline. Until-time writes only when the text parses as HH:mm. Custom uses the clamped
    /// minutes, and the preset durations use 30 minutes, 1 hour or 2 hours.
    /// </summary>
    private void ApplyPreventSleepMode(PreventSleepModeOption option)
    {
        var key = option.Key;
        if (key == PreventSleepMode.Off)
        {
            _settings.PreventSystemSleep = false;
            _settings.PreventSystemSleepUntilUtc = null;
        }
        else if (key == PreventSleepMode.Indefinite)
        {
            _settings.PreventSystemSleep = true;
            _settings.PreventSystemSleepUntilUtc = null;
        }
        else if (key == PreventSleepMode.UntilLocalTime)
        {
            if (TimeOnly.TryParseExact(PreventSleepUntilLocalTime, "HH:mm", out var localTime))
            {
                _settings.PreventSystemSleep = true;
                _settings.PreventSystemSleepUntilUtc = ComputeSleepUntilUtc(_utcNow(), localTime, _timeZone);
            }
        }
        else if (key == PreventSleepMode.CustomDuration)
        {
            PreventSleepFor(TimeSpan.FromMinutes(PreventSleepCustomMinutes));
        }
        else
        {
            // An option without a duration gets zero, which puts the deadline at the current
            // instant and shows as expired right away.
            PreventSleepFor(option.Duration ?? TimeSpan.Zero);
        }
        Raise(nameof(PreventSystemSleep));
        Raise(nameof(IsPreventSleepUntilTimeVisible));
        Raise(nameof(IsPreventSleepCustomDurationVisible));
        Raise("PreventSystemSleepStatus");
        Raise(nameof(PreventSleepRemaining));
        UpdateSleepTimer();
    }

    /// <summary>
    /// Deadline = now + duration, stored in UTC: at 10:00 UTC with 90 minutes it stores 11:30 UTC.
    /// </summary>
    private void PreventSleepFor(TimeSpan duration)
    {
        _settings.PreventSystemSleep = true;
        _settings.PreventSystemSleepUntilUtc = _utcNow().Add(duration).ToUniversalTime();
    }

    /// <summary>
    /// Finds the next local occurrence of the time strictly after now. A time equal to or earlier
    /// than now rolls to tomorrow: at 23:10 a target of 07:00 gives tomorrow's 07:00. A time that
    /// does not exist in the zone, such as one skipped by a clock change, is pushed forward a
    /// minute at a time until it exists. The result is then converted back to UTC with that zone's
    /// offset.
    /// </summary>
    internal static DateTimeOffset ComputeSleepUntilUtc(DateTimeOffset utcNow, TimeOnly localTime, TimeZoneInfo timeZone)
    {
        var localNow = TimeZoneInfo.ConvertTime(utcNow, timeZone);
        var candidate = DateTime.SpecifyKind(localNow.Date + localTime.ToTimeSpan(), DateTimeKind.Unspecified);
        if (candidate <= localNow.DateTime)
        {
            candidate = candidate.AddDays(1);
        }
        while (timeZone.IsInvalidTime(candidate))
        {
            candidate = candidate.AddMinutes(1);
        }
        return new DateTimeOffset(candidate, timeZone.GetUtcOffset(candidate)).ToUniversalTime();
    }

    /// <summary>
    /// The countdown is needed only when a deadline exists. Off and indefinite stop the timer.
    /// </summary>
    private void UpdateSleepTimer()
    {
        if (_settings.PreventSystemSleep && _settings.PreventSystemSleepUntilUtc.HasValue)
        {
            _preventSleepTimer.Start();
            return;
        }
        _preventSleepTimer.Stop();
    }

    /// <summary>
    /// Re-derives the mode and time text from _settings and raises everything that depends on them.
    /// It is for when sleep settings were changed outside this view model.
    /// </summary>
    internal void RefreshSleepState()
    {
        SyncPreventSleepMode();
        Raise(nameof(PreventSystemSleep));
        Raise(nameof(SelectedPreventSleepMode));
        Raise(nameof(PreventSleepUntilLocalTime));
        Raise(nameof(IsPreventSleepUntilTimeVisible));
        Raise(nameof(IsPreventSleepCustomDurationVisible));
        Raise("PreventSystemSleepStatus");
        Raise(nameof(PreventSleepRemaining));
        UpdateSleepTimer();
    }

    /// <summary>
    /// The top-level handlers are removed first, so the untracking below cannot feed back into
    /// autosave. Monitors are untracked (detaching live monitors), then presets, then any remaining
    /// nested handlers such as the global hotkeys, before the automation activity timer stops.
    /// </summary>
    public void Dispose()
    {
        _settingsDeferred.Stop();
        _preventSleepTimer.Stop();
        if (_monitorsChangedHandler is not null)
        {
            Monitors.CollectionChanged -= _monitorsChangedHandler;
        }
        if (_presetsChangedHandler is not null)
        {
            Presets.CollectionChanged -= _presetsChangedHandler;
        }
        if (_ownPropertyChangedHandler is not null)
        {
            PropertyChanged -= _ownPropertyChangedHandler;
        }
        foreach (var monitor in _monitorCollectionHandlers.ToArray())
        {
            UntrackMonitor(monitor);
        }
        foreach (var preset in _presetCollectionHandlers.ToArray())
        {
            UntrackPreset(preset);
        }
        foreach (var (source, handler) in _nestedPropertyHandlers.ToArray())
        {
            source.PropertyChanged -= handler;
        }
        _nestedPropertyHandlers.Clear();
        Automations?.StopActivityTimer();
    }

    /// <summary>
    /// Suppresses autosave while the collections are reconciled and restores normal saving even if
    /// reconciliation throws. Afterwards the flag is false, whatever it was before.
    /// </summary>
    internal void UpdateMonitors(IEnumerable<MonitorItemViewModel> monitorItems, bool detectionComplete = true)
    {
        _isInitializing = true;
        try
        {
            UpdateMonitorsCore(monitorItems, detectionComplete);
        }
        finally
        {
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Orders incoming monitors by the profile's DisplayOrder, then by their previous position,
    /// then last. Ties keep the incoming order. Example: B with order 0, A with no order previously
    /// at index 1, and C with no order and no previous position sort as B, A, C. Building
    /// previousOrder requires current monitors to have distinct stable ids, ignoring case.
    /// </summary>
    private void UpdateMonitorsCore(IEnumerable<MonitorItemViewModel> monitorItems, bool detectionComplete)
    {
        var existing = Monitors.ToArray();
        var previousOrder = existing
            .Select((monitor, index) => (StableId: monitor.Profile.StableId, Index: index))
            .ToDictionary(entry => entry.StableId, entry => entry.Index, StringComparer.OrdinalIgnoreCase);
        var selectedStableId = SelectedMonitor?.Profile.StableId;
        var hadSelection = SelectedMonitor is not null;
        var ordered = monitorItems
            .Select((item, index) =>
            {
                // FindOrCreateProfile may append a new profile to _settings.Monitors. ToArray
                // below forces this for every item before any editor is built.
                var profile = FindOrCreateProfile(item, existing);
                var order = profile.DisplayOrder ?? previousOrder.GetValueOrDefault(profile.StableId, int.MaxValue);
                return (Item: item, Profile: profile, Index: index, Order: order);
            })
            .OrderBy(entry => entry.Order)
            .ThenBy(entry => entry.Index)
            .ToArray();
        var items = ordered.Select(entry => entry.Item).ToArray();
        if (detectionComplete)
        {
            _isDetecting = false;
        }
        // With no displays found, an incomplete detection keeps the existing editors on screen. A
        // completed detection clears them and lists every known profile as disconnected.
        if (items.Length == 0)
        {
            _hasReliableSaturationSupport = false;
            Raise(nameof(NoSaturationSupportVisible));
            if (detectionComplete)
            {
                SelectedMonitor = null;
                Monitors.Clear();
                RebuildDisconnectedDisplays(Monitors);
            }
            RefreshPresetMonitors();
            Automations?.RefreshRows();
            RaiseMonitorStateChanged();
            UpdateMonitorCommands();
            return;
        }
        _hasReliableSaturationSupport = items.Any(item => item.SupportsSaturation);
        Raise(nameof(NoSaturationSupportVisible));
        var editors = new List<MonitorEditorViewModel>(items.Length);
        Action<string> setStatus = message => Status = message;
        // Existing editors are reused when they hold the same profile or the same stable id, and
        // are told about the new live monitor. Only unseen displays get new editors, so selection
        // and bindings survive a refresh.
        foreach (var (item, profile, _, _) in ordered)
        {
            var editor = existing.FirstOrDefault(monitor =>
                ReferenceEquals(monitor.Profile, profile)
                || string.Equals(monitor.Profile.StableId, profile.StableId, StringComparison.OrdinalIgnoreCase));
            if (editor is null)
            {
                editor = new MonitorEditorViewModel(item.Snapshot, profile, _control, setStatus, item, null, null);
            }
            else
            {
                editor.OnLiveMonitorChanged(item);
            }
            editors.Add(editor);
        }
        SyncMonitorCollection(editors);
        // An earlier selection is restored by stable id, falling back to the first monitor if that
        // display vanished. Without an earlier selection, nothing is selected.
        SelectedMonitor = hadSelection
            ? Monitors.FirstOrDefault(monitor => string.Equals(monitor.Profile.StableId, selectedStableId, StringComparison.OrdinalIgnoreCase)) ?? Monitors.FirstOrDefault()
            : null;
        // Presets are loaded the first time monitors arrive and settings contain presets. Later
        // refreshes only give existing preset editors the new monitor list.
        if (Presets.Count == 0 && _settings.Presets.Count > 0)
        {
            LoadPresets(_settings.Presets);
        }
        else
        {
            RefreshPresetMonitors();
        }
        Automations?.RefreshRows();
        RebuildDisconnectedDisplays(Monitors);
        RaiseMonitorStateChanged();
        Status = Localizer.Get(UiStrings.MonitorsDetectedFormat, Monitors.Count);
        UpdateMonitorCommands();
    }

    /// <summary>
    /// Looks in stored profiles, then in existing editors, and otherwise creates and stores a
    /// profile from the snapshot's identity. The serial number is kept only when reliable. The new
    /// order is one past the largest stored order: with orders 0, 2 and none, it gets 3, and with
    /// no profiles, 0.
    /// </summary>
    private MonitorProfile FindOrCreateProfile(MonitorItemViewModel item, IReadOnlyList<MonitorEditorViewModel> existing)
    {
        var profile = _settings.Monitors.FirstOrDefault(candidate => string.Equals(candidate.StableId, item.Id, StringComparison.OrdinalIgnoreCase));
        if (profile is not null)
        {
            return profile;
        }
        profile = existing.FirstOrDefault(monitor => string.Equals(monitor.Profile.StableId, item.Id, StringComparison.OrdinalIgnoreCase))?.Profile;
        if (profile is not null)
        {
            return profile;
        }
        var identity = item.Snapshot.Identity;
        profile = new MonitorProfile
        {
            StableId = item.Id,
            HardwareStableId = item.Id,
            Manufacturer = identity.Manufacturer,
            ProductCode = identity.ProductCode,
            SerialNumber = MonitorIdentityBuilder.HasReliableSerial(identity.SerialNumber) ? identity.SerialNumber : null,
            LastKnownDisplayPath = identity.DisplayPath,
            LastKnownDeviceName = identity.DeviceName,
            LastKnownFriendlyName = identity.FriendlyName,
            LastKnownBrightness = item.Snapshot.Brightness,
            DisplayOrder = _settings.Monitors.Select(candidate => candidate.DisplayOrder ?? -1).DefaultIfEmpty(-1).Max() + 1
        };
        _settings.Monitors.Add(profile);
        return profile;
    }

    /// <summary>
    /// Removes unwanted editors from the end so indices stay valid. Then it walks the target order,
    /// inserting missing editors and moving misplaced ones, so existing items are never re-created.
    /// Each removal still raises Remove, which untracks that monitor.
    /// </summary>
    private void SyncMonitorCollection(IReadOnlyList<MonitorEditorViewModel> editors)
    {
        var keep = editors.ToHashSet();
        for (var index = Monitors.Count - 1; index >= 0; index--)
        {
            if (!keep.Contains(Monitors[index]))
            {
                Monitors.RemoveAt(index);
            }
        }
        for (var index = 0; index < editors.Count; index++)
        {
            var editor = editors[index];
            var current = Monitors.IndexOf(editor);
            if (current < 0)
            {
                Monitors.Insert(index, editor);
            }
            else if (current != index)
            {
                Monitors.Move(current, index);
            }
        }
    }

    /// <summary>
    /// Marks detection as running so the waiting state shows. If the callback reports it already
    /// pushed fresh monitors into this view model, only the flag and the disconnected list are
    /// updated; otherwise the returned monitors are reconciled here.
    /// </summary>
    private async Task RefreshDisplaysAsync()
    {
        if (_refreshDisplays is null)
        {
            return;
        }
        _isDetecting = true;
        RaiseMonitorStateChanged();
        var result = await _refreshDisplays();
        if (!result.SettingsAlreadyRefreshed)
        {
            UpdateMonitors(result.Monitors, true);
        }
        else
        {
            _isDetecting = false;
            RebuildDisconnectedDisplays(Monitors);
            RaiseMonitorStateChanged();
        }
    }

    /// <summary>
    /// Lists stored profiles whose id is not connected. When two disconnected profiles share a
    /// display name, ignoring case, both labels get the separator and stable id appended so they
    /// can be told apart; unique names stay bare.
    /// </summary>
    private void RebuildDisconnectedDisplays(IEnumerable<MonitorEditorViewModel> monitors)
    {
        var connectedIds = monitors.Select(monitor => monitor.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        DisconnectedDisplays.Clear();
        var disconnected = _settings.Monitors.Where(profile => !connectedIds.Contains(profile.StableId)).ToArray();
        var ambiguousIds = disconnected
            .GroupBy(GetProfileDisplayName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Skip(1).Any())
            .SelectMany(group => group)
            .Select(profile => profile.StableId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in disconnected)
        {
            var name = GetProfileDisplayName(profile);
            var label = ambiguousIds.Contains(profile.StableId) ? name + UiStrings.DisplayIdSeparator + profile.StableId : name;
            DisconnectedDisplays.Add(new DisconnectedDisplayViewModel(
                profile.StableId,
                name,
                label,
                () => CanForgetDisconnectedDisplay(profile.StableId),
                () => ForgetDisconnectedDisplay(profile.StableId)));
        }
        Raise(nameof(HasDisconnectedMonitors));
    }

    /// <summary>
    /// Forgetting is allowed only when neither this window nor the main window is detecting, the
    /// main window does not report the id as active, a stored profile exists, and no connected
    /// editor uses it.
    /// </summary>
    private bool CanForgetDisconnectedDisplay(string stableId)
    {
        return !_isDetecting
            && !_mainIsDetecting()
            && !_mainActiveDisplayIds().Contains(stableId, StringComparer.OrdinalIgnoreCase)
            && _settings.Monitors.Any(profile => string.Equals(profile.StableId, stableId, StringComparison.OrdinalIgnoreCase))
            && Monitors.All(monitor => !string.Equals(monitor.Profile.StableId, stableId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The rules are checked before asking and again after the dialog closes, and the profile is
    /// looked up again, since detection or the active set may have changed while the dialog was
    /// open. It then removes the profile and clears supersede links pointing to it. Display-set
    /// automations whose signature lists it are dropped, and it is removed from preset assignments
    /// and window placements.
    /// </summary>
    private void ForgetDisconnectedDisplay(string stableId)
    {
        if (!CanForgetDisconnectedDisplay(stableId))
        {
            return;
        }
        var profile = _settings.Monitors.FirstOrDefault(candidate => string.Equals(candidate.StableId, stableId, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            return;
        }
        var name = GetProfileDisplayName(profile);
        var message = Localizer.Get(UiStrings.ForgetDisplayConfirmFormat, name, profile.StableId);
        if (!_confirmForgetDisconnectedDisplay(message))
        {
            return;
        }
        if (!CanForgetDisconnectedDisplay(stableId))
        {
            return;
        }
        profile = _settings.Monitors.FirstOrDefault(candidate => string.Equals(candidate.StableId, stableId, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            return;
        }
        _settings.Monitors.Remove(profile);
        foreach (var other in _settings.Monitors)
        {
            if (string.Equals(other.RouteClaimSupersededBy, stableId, StringComparison.OrdinalIgnoreCase))
            {
                other.RouteClaimSupersededBy = null;
            }
        }
        _settings.Automations ??= new List<Automation>();
        _settings.Automations.RemoveAll(automation =>
            automation?.Trigger is DisplaySetAutomationTrigger trigger && SignatureContainsDisplay(trigger.Signature, stableId));
        Automations?.RemoveDisplaySetSignature(stableId);
        foreach (var preset in Presets)
        {
            preset.RemoveAssignment(stableId, _settings.Monitors);
        }
        foreach (var preset in _settings.Presets)
        {
            RemoveDisplayFromPlacements(preset, stableId);
        }
        RebuildDisconnectedDisplays(Monitors);
        Automations?.RefreshRows();
        Automations?.Rebuild(null);
        ScheduleAutoSave();
    }

    /// <summary>
    /// Matches whole pipe-separated parts, ignoring case: "MON1|MON2" contains "mon2" but not
    /// "MON". Null or empty signatures match nothing.
    /// </summary>
    private static bool SignatureContainsDisplay(string? signature, string stableId)
    {
        return !string.IsNullOrEmpty(signature)
            && signature.Split('|', StringSplitOptions.None).Any(part => string.Equals(part, stableId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whitespace-only candidates count as empty. If every candidate is empty, the result is an
    /// empty string.
    /// </summary>
    internal static string FirstNonEmpty(params string?[] candidates)
    {
        return candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)) ?? string.Empty;
    }

    /// <summary>
    /// Prefers the user's custom name, then the last known friendly name, product code,
    /// manufacturer and finally the stable id.
    /// </summary>
    private static string GetProfileDisplayName(MonitorProfile profile)
    {
        return FirstNonEmpty(profile.CustomName, profile.LastKnownFriendlyName, profile.ProductCode, profile.Manufacturer, profile.StableId);
    }

    /// <summary>
    /// Works on a copy of the list so assignments can be removed while looping. Only DisplaysTarget
    /// assignments are edited: ids ["A","B"] minus "a" become ["B"], and ["A"] minus "a" removes
    /// the assignment. Returns whether anything changed.
    /// </summary>
    internal static bool RemoveDisplayFromPreset(Preset preset, string stableId)
    {
        var changed = false;
        preset.Assignments ??= new List<PresetAssignment>();
        foreach (var assignment in preset.Assignments.ToArray())
        {
            if (assignment?.Target is DisplaysTarget target)
            {
                var displayIds = target.DisplayIds ?? Array.Empty<string>();
                var remaining = displayIds.Where(id => !string.Equals(id, stableId, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (remaining.Length != displayIds.Length)
                {
                    changed = true;
                    if (remaining.Length == 0)
                    {
                        preset.Assignments.Remove(assignment);
                    }
                    else
                    {
                        target.DisplayIds = remaining;
                    }
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Runs both removals every time: the non-short-circuit | keeps RemoveAll from being skipped.
    /// Returns true if either the assignments or the window placements changed.
    /// </summary>
    internal static bool RemoveDisplayFromPlacements(Preset preset, string stableId)
    {
        var changed = RemoveDisplayFromPreset(preset, stableId);
        preset.WindowPlacements ??= new List<WindowPlacement>();
        return preset.WindowPlacements.RemoveAll(placement =>
            string.Equals(placement.DisplayStableId, stableId, StringComparison.OrdinalIgnoreCase)) > 0 | changed;
    }

    /// <summary>
    /// Raises every flag and option list that depends on the monitors or detection state, and
    /// re-evaluates each disconnected display's forget state, since that state reads _isDetecting.
    /// </summary>
    private void RaiseMonitorStateChanged()
    {
        Raise(nameof(HasMonitors));
        Raise(nameof(IsDetecting));
        Raise(nameof(IsWaitingForMonitors));
        Raise(nameof(HasNoMonitors));
        Raise(nameof(ShowSelectMonitorHint));
        Raise(nameof(HasKvmHotkeyTargetOptions));
        Raise(nameof(KvmHotkeyMonitorOptions));
        Raise(nameof(SelectedKvmHotkeyMonitor));
        Raise(nameof(KvmHotkeyInputOptions));
        Raise(nameof(SelectedKvmHotkeyInput));
        Raise(nameof(DisplayLayoutMapItems));
        foreach (var disconnected in DisconnectedDisplays)
        {
            disconnected.RefreshForgetState();
        }
    }

    /// <summary>
    /// The new preset gets Order = current count, which puts it last. Adding it to Presets triggers
    /// tracking and an autosave through the collection handler.
    /// </summary>
    private void AddPreset()
    {
        var preset = new Preset
        {
            Name = Localizer.Get(UiStrings.NewPresetName),
            Order = Presets.Count
        };
        var editor = CreatePresetEditor(preset);
        Presets.Add(editor);
        SelectedPreset = editor;
    }

    /// <summary>
    /// The editor is synced to its model first, so the copy includes unsaved edits. The copy is
    /// inserted right after the original and selected, and orders are renumbered.
    /// </summary>
    private void DuplicatePreset()
    {
        if (SelectedPreset is null)
        {
            return;
        }
        SelectedPreset.SyncToModel();
        var copy = CreatePresetEditor(SelectedPreset.Model.Clone(Localizer.Get(UiStrings.PresetCopyNameFormat, SelectedPreset.Model.Name)));
        var index = Presets.IndexOf(SelectedPreset) + 1;
        Presets.Insert(index, copy);
        SelectedPreset = copy;
        UpdatePresetOrder();
    }

    /// <summary>
    /// The confirmation mentions how many automations and shortcuts refer to the preset. After
    /// removal, the startup choice, matching preset hotkeys and display-set automations for it are
    /// cleared. The neighbour at the same index is selected, clamped: deleting index 2 of 3 selects
    /// the new index 1.
    /// </summary>
    private void DeletePreset()
    {
        if (SelectedPreset is null)
        {
            return;
        }
        var automationCount = SelectedPresetAutomationCount;
        var shortcutCount = (_settings.HotkeyBindings ?? new List<HotkeyBinding>()).Count(binding =>
            binding?.Action is ApplyPresetHotkeyAction action && action.PresetId == SelectedPreset.Model.Id);
        var message = Localizer.Get(UiStrings.DeletePresetConfirmFormat, SelectedPreset.Name);
        if (automationCount > 0 || shortcutCount > 0)
        {
            message = string.Concat(message, UiStrings.ParagraphSeparator, Localizer.Get(UiStrings.DeletePresetReferencesFormat, automationCount, shortcutCount));
        }
        if (!_confirmDeletePreset(message))
        {
            return;
        }
        var presetId = SelectedPreset.Model.Id;
        var index = Presets.IndexOf(SelectedPreset);
        Presets.Remove(SelectedPreset);
        if (_settings.StartupPresetId == presetId)
        {
            _settings.StartupPresetId = null;
            Raise(nameof(SelectedPresetStartsAtLaunch));
        }
        _settings.HotkeyBindings ??= new List<HotkeyBinding>();
        _settings.Automations ??= new List<Automation>();
        _settings.HotkeyBindings.RemoveAll(binding => binding?.Action is ApplyPresetHotkeyAction action && action.PresetId == presetId);
        _settings.Automations.RemoveAll(automation => automation?.Trigger is DisplaySetAutomationTrigger && automation.PresetId == presetId);
        SelectedPreset = Presets.Count == 0 ? null : Presets[Math.Min(index, Presets.Count - 1)];
        UpdatePresetOrder();
        Automations.Rebuild(null);
    }

    /// <summary>
    /// Moves the selected preset one place up or down. Past either end it does nothing, and
    /// otherwise it renumbers Order to match.
    /// </summary>
    private void MovePreset(int offset)
    {
        if (SelectedPreset is null)
        {
            return;
        }
        var index = Presets.IndexOf(SelectedPreset);
        var target = index + offset;
        if (target < 0 || target >= Presets.Count)
        {
            return;
        }
        Presets.Move(index, target);
        UpdatePresetOrder();
        Automations?.Rebuild(null);
    }

    /// <summary>
    /// Moves the selected monitor and writes the new sequence into the profiles' DisplayOrder, so
    /// the order survives refreshes. The move itself schedules an autosave through the collection
    /// handler.
    /// </summary>
    private void MoveMonitor(int offset)
    {
        if (SelectedMonitor is null)
        {
            return;
        }
        var index = Monitors.IndexOf(SelectedMonitor);
        var target = index + offset;
        if (target < 0 || target >= Monitors.Count)
        {
            return;
        }
        Monitors.Move(index, target);
        SyncMonitorOrder();
        UpdateMonitorCommands();
        Status = Localizer.Get(UiStrings.MonitorOrderChanged);
    }

    private bool CanMoveMonitorUp()
    {
        return SelectedMonitor is not null && Monitors.IndexOf(SelectedMonitor) > 0;
    }

    private bool CanMoveMonitorDown()
    {
        return SelectedMonitor is not null && Monitors.IndexOf(SelectedMonitor) < Monitors.Count - 1;
    }

    /// <summary>
    /// Invalid global or per-monitor schedules abort with a status message and nothing is written.
    /// Otherwise editors are synced to profiles, recording any stable id a monitor changes. Presets
    /// are synced and replace _settings.Presets in on-screen order, the recorded ids are remapped
    /// inside them, and orders are renumbered before the store write.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        if (!IsGlobalScheduleValid)
        {
            Status = Localizer.Get(UiStrings.GlobalScheduleInvalid);
            return;
        }
        var invalidMonitor = Monitors.FirstOrDefault(monitor => !monitor.IsScheduleValid);
        if (invalidMonitor is not null)
        {
            Status = Localizer.Get(UiStrings.MonitorScheduleInvalidFormat, invalidMonitor.DisplayName);
            return;
        }
        var remappedIds = new List<(string OldId, string NewId)>();
        if (HasMonitors)
        {
            foreach (var monitor in Monitors)
            {
                var previousId = monitor.Profile.StableId;
                monitor.SyncToProfile();
                if (!string.Equals(previousId, monitor.Profile.StableId, StringComparison.OrdinalIgnoreCase))
                {
                    remappedIds.Add((previousId, monitor.Profile.StableId));
                }
            }
            SyncMonitorOrder();
        }
        foreach (var preset in Presets)
        {
            preset.SyncToModel();
        }
        _settings.Presets = Presets.Select(preset => preset.Model).ToList();
        foreach (var (oldId, newId) in remappedIds)
        {
            foreach (var preset in _settings.Presets)
            {
                preset.RemapDisplayId(oldId, newId);
            }
        }
        UpdatePresetOrder();
        try
        {
            await _store.SaveAsync(_settings, default);
            // Post-save callbacks run with autosave suppressed, so notifications they cause cannot
            // schedule another save. The earlier flag value is restored afterwards.
            var wasSuppressed = _isInitializing;
            _isInitializing = true;
            try
            {
                _settingsChanged();
                RefreshHotkeyConflicts();
            }
            finally
            {
                _isInitializing = wasSuppressed;
            }
            Status = Localizer.Get(UiStrings.SettingsSaved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or JsonException)
        {
            _log.Error(UiStrings.SettingsLogCategory, Localizer.Get(UiStrings.SettingsSaveFailed), ex);
            Status = Localizer.Get(UiStrings.SettingsSaveFailed);
        }
    }

    /// <summary>
    /// An editor is reused only if it wraps the very same model object. After import or reset the
    /// models are new objects, so every preset gets a fresh editor. The previous selection is
    /// restored by preset id.
    /// </summary>
    private void LoadPresets(IEnumerable<Preset> presets)
    {
        var selectedId = SelectedPreset?.Model.Id;
        var existing = Presets.ToArray();
        var editors = new List<PresetEditorViewModel>();
        foreach (var preset in presets.OrderBy(candidate => candidate.Order))
        {
            var editor = existing.FirstOrDefault(candidate => candidate.Model.Id == preset.Id && ReferenceEquals(candidate.Model, preset));
            if (editor is null)
            {
                editor = CreatePresetEditor(preset);
            }
            else
            {
                editor.ApplyMonitors(Monitors, _settings.Monitors);
            }
            editors.Add(editor);
        }
        SyncPresetCollection(editors);
        SelectedPreset = selectedId is null ? null : Presets.FirstOrDefault(editor => editor.Model.Id == selectedId);
        Raise(nameof(SelectedPresetStartsAtLaunch));
    }

    private void RefreshPresetMonitors()
    {
        foreach (var preset in Presets)
        {
            preset.ApplyMonitors(Monitors, _settings.Monitors);
        }
    }

    /// <summary>
    /// Same minimal remove, insert and move reconciliation as SyncMonitorCollection, so surviving
    /// preset editors keep their state and their tracking.
    /// </summary>
    private void SyncPresetCollection(IReadOnlyList<PresetEditorViewModel> editors)
    {
        var keep = editors.ToHashSet();
        for (var index = Presets.Count - 1; index >= 0; index--)
        {
            if (!keep.Contains(Presets[index]))
            {
                Presets.RemoveAt(index);
            }
        }
        for (var index = 0; index < editors.Count; index++)
        {
            var editor = editors[index];
            var current = Presets.IndexOf(editor);
            if (current < 0)
            {
                Presets.Insert(index, editor);
            }
            else if (current != index)
            {
                Presets.Move(current, index);
            }
        }
    }

    /// <summary>
    /// Returns the gesture of the binding found for this action type and optional filter, or null
    /// when none exists.
    /// </summary>
    private string? GetHotkeyGesture<TAction>(Func<HotkeyBinding, bool>? predicate = null) where TAction : HotkeyAction
    {
        return HotkeyBindingSettings.FindHotkeyBinding<TAction>(_settings, predicate)?.Gesture;
    }

    /// <summary>
    /// Removes every binding of this action type that passes the filter, then adds one new binding
    /// unless the gesture is blank, so clearing the text deletes the shortcut. The filter runs only
    /// after the type test, which makes casts inside it valid.
    /// </summary>
    private void SetHotkeyGesture<TAction>(
        string gesture,
        Func<TAction> createAction,
        Func<HotkeyBinding, bool>? predicate = null,
        Func<DisplayTarget>? createTarget = null) where TAction : HotkeyAction
    {
        _settings.HotkeyBindings ??= new List<HotkeyBinding>();
        _settings.HotkeyBindings.RemoveAll(binding => binding?.Action is TAction && (predicate is null || predicate(binding)));
        if (string.IsNullOrWhiteSpace(gesture))
        {
            return;
        }
        _settings.HotkeyBindings.Add(new HotkeyBinding
        {
            Gesture = gesture,
            Action = createAction(),
            Target = createTarget?.Invoke()
        });
    }

    private string? PresetHotkeyGesture(Guid presetId)
    {
        return GetHotkeyGesture<ApplyPresetHotkeyAction>(binding => ((ApplyPresetHotkeyAction)binding.Action).PresetId == presetId);
    }

    private void SetPresetHotkeyGesture(Guid presetId, string gesture)
    {
        SetHotkeyGesture(
            gesture,
            () => new ApplyPresetHotkeyAction { PresetId = presetId },
            binding => ((ApplyPresetHotkeyAction)binding.Action).PresetId == presetId,
            null);
    }

    /// <summary>
    /// The preset's hotkey editor reads and writes through this view model's binding helpers, and
    /// its edits schedule autosave through the passed callback.
    /// </summary>
    private PresetEditorViewModel CreatePresetEditor(Preset preset)
    {
        return new PresetEditorViewModel(
            preset,
            Monitors,
            _settings.Monitors,
            PresetHotkeyGesture,
            SetPresetHotkeyGesture,
            null,
            _applicationProcessProvider,
            ScheduleAutoSave,
            _chillBaselineBrightness);
    }

    /// <summary>
    /// Sets each model's Order to its current index, e.g. after a move the list becomes 0, 1, 2
    /// with no gaps.
    /// </summary>
    private void UpdatePresetOrder()
    {
        for (var index = 0; index < Presets.Count; index++)
        {
            Presets[index].Model.Order = index;
        }
    }

    /// <summary>
    /// Rewrites DisplayOrder while leaving disconnected profiles in their slots. Profiles are
    /// sorted by stored order. Connected profiles leave empty slots, new ones get extra slots at
    /// the end, and the empty slots are filled in on-screen order. Example: stored A0, X1
    /// (disconnected), B2 with screen order B, A gives B0, X1, A2.
    /// </summary>
    private void SyncMonitorOrder()
    {
        var orderedProfiles = _settings.Monitors
            .Select((profile, index) => (Profile: profile, Index: index))
            .OrderBy(entry => entry.Profile.DisplayOrder ?? int.MaxValue)
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Profile)
            .ToList();
        var knownProfiles = new HashSet<MonitorProfile>(orderedProfiles);
        var connectedProfiles = Monitors.Select(monitor => monitor.Profile).ToArray();
        var connectedSet = new HashSet<MonitorProfile>(connectedProfiles);
        var slots = orderedProfiles.Select(profile => connectedSet.Contains(profile) ? null : profile).ToList();
        var newProfileCount = connectedProfiles.Count(profile => !knownProfiles.Contains(profile));
        slots.AddRange(Enumerable.Repeat<MonitorProfile?>(null, newProfileCount));
        var connectedQueue = new Queue<MonitorProfile>(connectedProfiles);
        var reordered = slots.Select(profile => profile ?? connectedQueue.Dequeue()).ToList();
        for (var index = 0; index < reordered.Count; index++)
        {
            reordered[index].DisplayOrder = index;
        }
        _settings.Monitors = reordered;
    }

    /// <summary>
    /// Refreshes every preset command and raises the selected-preset summaries. All these names are
    /// on the exclusion list, so this never schedules a save.
    /// </summary>
    private void UpdatePresetCommands()
    {
        AddPresetCommand?.RaiseCanExecuteChanged();
        TestSelectedPresetCommand?.RaiseCanExecuteChanged();
        CaptureOpenWindowsCommand?.RaiseCanExecuteChanged();
        CaptureAllWithWindowsCommand?.RaiseCanExecuteChanged();
        DuplicatePresetCommand?.RaiseCanExecuteChanged();
        DeletePresetCommand?.RaiseCanExecuteChanged();
        MovePresetUpCommand?.RaiseCanExecuteChanged();
        MovePresetDownCommand?.RaiseCanExecuteChanged();
        ViewSelectedPresetShortcutCommand?.RaiseCanExecuteChanged();
        ViewSelectedPresetAutomationsCommand?.RaiseCanExecuteChanged();
        Raise(nameof(SelectedPresetShortcutSummary));
        Raise(nameof(HasSelectedPresetShortcut));
        Raise(nameof(SelectedPresetShortcutActionLabel));
        Raise(nameof(SelectedPresetAutomationCount));
        Raise(nameof(HasSelectedPresetAutomations));
        Raise(nameof(SelectedPresetAutomationSummary));
        Raise(nameof(SelectedPresetAutomationNames));
    }

    /// <summary>
    /// Syncs pending edits into the model and applies it through the callback, without saving.
    /// </summary>
    private async Task TestSelectedPresetAsync()
    {
        if (SelectedPreset is null || _applyPreset is null)
        {
            return;
        }
        SelectedPreset.SyncToModel();
        await _applyPreset(SelectedPreset.Model);
    }

    /// <summary>
    /// Hands the captured window placements to the preset editor and reports how many it took. Zero
    /// shows the nothing-captured text.
    /// </summary>
    private void CaptureOpenWindows()
    {
        if (SelectedPreset is null || _captureOpenWindows is null)
        {
            return;
        }
        var placements = _captureOpenWindows();
        var captured = SelectedPreset.CaptureOpenWindows(placements);
        Status = captured > 0
            ? Localizer.Get(UiStrings.CapturedWindowsFormat, captured)
            : Localizer.Get(UiStrings.NoWindowsCaptured);
    }

    /// <summary>
    /// Runs the preset editor's own capture-all first when allowed, then captures open windows, so
    /// both the display state and the window placements are taken in one action.
    /// </summary>
    private void CaptureAllWithWindows()
    {
        if (SelectedPreset is null)
        {
            return;
        }
        if (SelectedPreset.CaptureAllCommand.CanExecute(null))
        {
            SelectedPreset.CaptureAllCommand.Execute(null);
        }
        CaptureOpenWindows();
    }

    /// <summary>
    /// Switches to the Automations section, which also turns on idle monitoring, then selects the
    /// first automation that references the preset.
    /// </summary>
    private void ViewSelectedPresetAutomations()
    {
        if (SelectedPreset is null)
        {
            return;
        }
        SelectedSection = SettingsSection.Automations;
        Automations.SelectFirstReference(SelectedPreset.Model.Id);
    }

    /// <summary>
    /// Recomputed on every read, with new items and commands each time. Displays without usable
    /// bounds are laid out as 1920x1080 tiles, 2000 units apart from left to right.
    /// </summary>
    public IReadOnlyList<DisplayLayoutMapItem> DisplayLayoutMapItems
    {
        get
        {
            if (Monitors.Count == 0)
            {
                return Array.Empty<DisplayLayoutMapItem>();
            }
            var entries = new List<(MonitorEditorViewModel Monitor, double VirtualLeft, double VirtualTop, double VirtualWidth, double VirtualHeight)>(Monitors.Count);
            var fallbackLeft = 0d;
            foreach (var monitor in Monitors)
            {
                var bounds = monitor.Snapshot.Bounds;
                if (bounds is not null && bounds.Width > 0 && bounds.Height > 0)
                {
                    entries.Add((monitor, bounds.Left, bounds.Top, bounds.Width, bounds.Height));
                }
                else
                {
                    entries.Add((monitor, fallbackLeft, 0, 1920, 1080));
                    fallbackLeft += 2000;
                }
            }
            var minLeft = entries.Min(e => e.VirtualLeft);
            var minTop = entries.Min(e => e.VirtualTop);
            var maxRight = entries.Max(e => e.VirtualLeft + e.VirtualWidth);
            var maxBottom = entries.Max(e => e.VirtualTop + e.VirtualHeight);
            var virtualContentWidth = Math.Max(1, maxRight - minLeft);
            var virtualContentHeight = Math.Max(1, maxBottom - minTop);
            // Scale to fit in a ~480x160 viewport.
            var scale = Math.Min(460d / virtualContentWidth, 140d / virtualContentHeight);
            var offsetX = (480 - virtualContentWidth * scale) / 2;
            var offsetY = (160 - virtualContentHeight * scale) / 2;
            return entries.Select(entry =>
            {
                // Tiles are inset by 3 on every side and never smaller than 68x46. In the example
                // each tile is about 224x123, and the second one starts near x = 243.
                var width = Math.Max(68d, entry.VirtualWidth * scale - 6);
                var height = Math.Max(46d, entry.VirtualHeight * scale - 6);
                var left = offsetX + (entry.VirtualLeft - minLeft) * scale + 3;
                var top = offsetY + (entry.VirtualTop - minTop) * scale + 3;
                var summary = entry.Monitor.MasterSummary;
                return new DisplayLayoutMapItem(
                    entry.Monitor,
                    left,
                    top,
                    width,
                    height,
                    entry.Monitor.WindowsDisplayNumber,
                    entry.Monitor.DisplayName,
                    summary,
                    entry.Monitor.Snapshot.IsPrimary,
                    new RelayCommand(() => SelectedMonitor = entry.Monitor, null));
            }).ToArray();
        }
    }

    /// <summary>
    /// Collects the global and per-preset hotkey editors and counts gestures ignoring case. A
    /// duplicate gesture beats a registration failure: "Ctrl+Alt+Up" on two editors warns about the
    /// duplicate on both, even if registering it also failed. Blank gestures clear the warning.
    /// </summary>
    internal void RefreshHotkeyConflicts()
    {
        var editors = Hotkeys.Concat(Presets.Select(preset => preset.Hotkey)).ToArray();
        var gestureCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var editor in editors)
        {
            var gesture = editor.Gesture;
            if (!string.IsNullOrWhiteSpace(gesture))
            {
                gestureCounts[gesture] = gestureCounts.GetValueOrDefault(gesture) + 1;
            }
        }
        var failedGestures = (_getFailedHotkeyGestures?.Invoke() ?? Array.Empty<string>())
            .Where(gesture => !string.IsNullOrWhiteSpace(gesture))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var editor in editors)
        {
            var gesture = editor.Gesture;
            if (string.IsNullOrWhiteSpace(gesture))
            {
                editor.SetConflictWarning(null);
            }
            else if (gestureCounts.GetValueOrDefault(gesture) > 1)
            {
                editor.SetConflictWarning(Localizer.Get(UiStrings.HotkeyConflictDuplicate));
            }
            else if (failedGestures.Contains(gesture))
            {
                editor.SetConflictWarning(Localizer.Get(UiStrings.HotkeyRegistrationFailed));
            }
            else
            {
                editor.SetConflictWarning(null);
            }
        }
    }

    /// <summary>
    /// Automation edits change the selected preset's automation count and names, so those are
    /// raised, the view command is refreshed and a save is scheduled.
    /// </summary>
    private void OnAutomationsChanged()
    {
        Raise(nameof(SelectedPresetAutomationCount));
        Raise(nameof(HasSelectedPresetAutomations));
        Raise(nameof(SelectedPresetAutomationSummary));
        Raise(nameof(SelectedPresetAutomationNames));
        ViewSelectedPresetAutomationsCommand?.RaiseCanExecuteChanged();
        ScheduleAutoSave();
    }

    /// <summary>
    /// The first entry is the default with a null id, followed by each connected monitor. A stored
    /// target that is not connected is appended, named from its profile or by its raw id, so the
    /// current choice still appears.
    /// </summary>
    public IReadOnlyList<KvmHotkeyMonitorOption> KvmHotkeyMonitorOptions
    {
        get
        {
            var options = new List<KvmHotkeyMonitorOption>
            {
                new KvmHotkeyMonitorOption(null, Localizer.Get(UiStrings.KvmHotkeyDefaultTarget))
            };
            foreach (var monitor in Monitors)
            {
                options.Add(new KvmHotkeyMonitorOption(monitor.Id, monitor.DisplayName));
            }
            if (!string.IsNullOrWhiteSpace(_settings.KvmHotkeyMonitorId)
                && options.All(option => !string.Equals(option.MonitorId, _settings.KvmHotkeyMonitorId, StringComparison.OrdinalIgnoreCase)))
            {
                var profile = _settings.Monitors.FirstOrDefault(candidate =>
                    string.Equals(candidate.StableId, _settings.KvmHotkeyMonitorId, StringComparison.OrdinalIgnoreCase));
                options.Add(new KvmHotkeyMonitorOption(
                    _settings.KvmHotkeyMonitorId,
                    profile is not null ? GetProfileDisplayName(profile) : _settings.KvmHotkeyMonitorId));
            }
            return options;
        }
    }

    public bool HasKvmHotkeyTargetOptions => Monitors.Count > 0 || !string.IsNullOrWhiteSpace(_settings.KvmHotkeyMonitorId);

    /// <summary>
    /// Falls back to the default entry when the stored id matches nothing. Choosing a monitor
    /// changes the input list, so the input options and selection are raised too.
    /// </summary>
    public KvmHotkeyMonitorOption SelectedKvmHotkeyMonitor
    {
        get => KvmHotkeyMonitorOptions.FirstOrDefault(option =>
                   string.Equals(option.MonitorId, _settings.KvmHotkeyMonitorId, StringComparison.OrdinalIgnoreCase))
               ?? KvmHotkeyMonitorOptions[0];
        set
        {
            var monitorId = value?.MonitorId;
            if (string.Equals(_settings.KvmHotkeyMonitorId, monitorId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _settings.KvmHotkeyMonitorId = monitorId;
            Raise(nameof(SelectedKvmHotkeyMonitor));
            Raise(nameof(KvmHotkeyInputOptions));
            Raise(nameof(SelectedKvmHotkeyInput));
        }
    }

    /// <summary>
    /// Lists the inputs of the chosen monitor, which is none if it is disconnected. With no chosen
    /// monitor, it uses the first connected monitor that has more than one input. The default null
    /// entry always comes first.
    /// </summary>
    public IReadOnlyList<KvmHotkeyInputOption> KvmHotkeyInputOptions
    {
        get
        {
            var options = new List<KvmHotkeyInputOption>
            {
                new KvmHotkeyInputOption(null, Localizer.Get(UiStrings.KvmHotkeyDefaultTarget))
            };
            var monitor = !string.IsNullOrWhiteSpace(_settings.KvmHotkeyMonitorId)
                ? Monitors.FirstOrDefault(candidate => string.Equals(candidate.Id, _settings.KvmHotkeyMonitorId, StringComparison.OrdinalIgnoreCase))
                : Monitors.FirstOrDefault(candidate => candidate.Inputs.Count > 1);
            if (monitor is not null)
            {
                foreach (var input in monitor.Inputs)
                {
                    options.Add(new KvmHotkeyInputOption(input.Code, input.Name));
                }
            }
            return options;
        }
    }

    /// <summary>
    /// Falls back to the default entry when the stored input code is absent from the current list.
    /// </summary>
    public KvmHotkeyInputOption SelectedKvmHotkeyInput
    {
        get => KvmHotkeyInputOptions.FirstOrDefault(option => option.InputCode == _settings.KvmHotkeyTargetInputCode)
               ?? KvmHotkeyInputOptions[0];
        set
        {
            var inputCode = value?.InputCode;
            if (_settings.KvmHotkeyTargetInputCode == inputCode)
            {
                return;
            }
            _settings.KvmHotkeyTargetInputCode = inputCode;
            Raise(nameof(SelectedKvmHotkeyInput));
        }
    }

    private void UpdateMonitorCommands()
    {
        MoveMonitorUpCommand?.RaiseCanExecuteChanged();
        MoveMonitorDownCommand?.RaiseCanExecuteChanged();
        IdentifyDisplaysCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Requests the change, then reads back what the startup service reports. If the two differ,
    /// the mismatch is logged and the actual state is stored and raised, so the checkbox shows
    /// reality instead of the request.
    /// </summary>
    private void ApplyStartupRegistration(bool enabled)
    {
        _startup.SetEnabled(enabled);
        var actual = _startup.IsEnabled;
        if (actual == enabled)
        {
            if (actual != _settings.StartWithWindows)
            {
                _settings.StartWithWindows = actual;
                Raise(nameof(StartWithWindows));
            }
            return;
        }
        _log.Information(
            UiStrings.StartupLogCategory,
            $"{UiStrings.StartupMismatchPrefix}{(enabled ? UiStrings.StartupRequestedEnabled : UiStrings.StartupRequestedDisabled)}{UiStrings.StartupMismatchMiddle}{(actual ? UiStrings.StartupActualEnabled : UiStrings.StartupActualDisabled)}{UiStrings.SentenceEnd}");
        _settings.StartWithWindows = actual;
        Raise(nameof(StartWithWindows));
    }

    /// <summary>
    /// A null path means the user cancelled. Any exception ends as a failure status with its
    /// message rather than propagating.
    /// </summary>
    private async Task ExportDiagnosticsAsync()
    {
        try
        {
            Status = Localizer.Get(UiStrings.ExportingDiagnostics);
            var path = await _exportDiagnostics();
            Status = path is null
                ? Localizer.Get(UiStrings.ExportDiagnosticsCancelled)
                : Localizer.Get(UiStrings.DiagnosticsExportedFormat, path);
        }
        catch (Exception ex)
        {
            Status = Localizer.Get(UiStrings.ExportFailedFormat, ex.Message);
        }
    }

    private async Task ExportSettingsAsync()
    {
        try
        {
            Status = Localizer.Get(UiStrings.ExportingSettings);
            var path = await _exportSettings();
            Status = path is null
                ? Localizer.Get(UiStrings.ExportSettingsCancelled)
                : Localizer.Get(UiStrings.SettingsExportedFormat, path);
        }
        catch (Exception ex)
        {
            Status = Localizer.Get(UiStrings.ExportFailedFormat, ex.Message);
        }
    }

    /// <summary>
    /// A false result from the import callback counts as cancelled. On success everything is
    /// rebuilt from the current _settings, and then other listeners are told.
    /// </summary>
    private async Task ImportSettingsAsync()
    {
        try
        {
            Status = Localizer.Get(UiStrings.ImportingSettings);
            if (!await _importSettings())
            {
                Status = Localizer.Get(UiStrings.ImportSettingsCancelled);
                return;
            }
            ReloadFromSettings();
            _settingsChanged();
            Status = Localizer.Get(UiStrings.SettingsImported);
        }
        catch (Exception ex)
        {
            Status = Localizer.Get(UiStrings.ImportFailedFormat, ex.Message);
        }
    }

    /// <summary>
    /// The language is applied before labels are rebuilt and startup registration is made to match
    /// the imported flag. Monitor editors are recreated from the kept snapshots and live monitors,
    /// using imported profiles or a bare profile holding only the id. Presets, sleep state and
    /// every setting binding are refreshed afterwards.
    /// </summary>
    private void ReloadFromSettings()
    {
        Localizer.ApplyLanguage(_settings.Language);
        RefreshLocalization();
        foreach (var hotkey in Hotkeys)
        {
            hotkey.RefreshLocalization();
        }
        var snapshots = Monitors.Select(monitor => monitor.Snapshot).ToArray();
        var liveMonitors = Monitors.ToDictionary(monitor => monitor.Id, monitor => monitor.LiveMonitor, StringComparer.OrdinalIgnoreCase);
        ApplyStartupRegistration(_settings.StartWithWindows);
        // Clear raises Reset, which untracks every monitor. Each Add below tracks the new editor
        // and schedules an autosave, since _isInitializing is not set here.
        Monitors.Clear();
        foreach (var snapshot in snapshots)
        {
            var profile = _settings.Monitors.FirstOrDefault(candidate =>
                              string.Equals(candidate.StableId, snapshot.Identity.StableId, StringComparison.OrdinalIgnoreCase))
                          ?? new MonitorProfile { StableId = snapshot.Identity.StableId };
            liveMonitors.TryGetValue(snapshot.Identity.StableId, out var liveMonitor);
            Monitors.Add(new MonitorEditorViewModel(snapshot, profile, _control, message => Status = message, liveMonitor, null, null));
        }
        SelectedMonitor = null;
        RebuildDisconnectedDisplays(Monitors);
        foreach (var disconnected in DisconnectedDisplays)
        {
            disconnected.NotifyForgetLabelChanged();
        }
        LoadPresets(_settings.Presets);
        SyncPreventSleepMode();
        RaiseAllSettingsChanged();
        CollectionViewSource.GetDefaultView(Diagnostics).Refresh();
    }

    /// <summary>
    /// Raises every property backed by _settings, so bindings re-read them after the object's
    /// contents were replaced. Most of these names are not excluded, so this also schedules an
    /// autosave.
    /// </summary>
    private void RaiseAllSettingsChanged()
    {
        Raise(nameof(CommandDelayMilliseconds));
        Raise(nameof(CommandTimeoutMilliseconds));
        Raise(nameof(StartWithWindows));
        Raise(nameof(StartMinimized));
        Raise(nameof(PreventSystemSleep));
        Raise(nameof(SelectedPreventSleepMode));
        Raise(nameof(PreventSleepUntilLocalTime));
        Raise(nameof(IsPreventSleepUntilTimeVisible));
        Raise(nameof(IsPreventSleepCustomDurationVisible));
        Raise("PreventSystemSleepStatus");
        Raise(nameof(PreventSleepRemaining));
        Raise(nameof(RestoreBrightnessAtStartup));
        Raise(nameof(ShowDisplayScaleControl));
        Raise(nameof(ShowRefreshRateControl));
        Raise(nameof(ShowResolutionControl));
        Raise(nameof(ShowPowerControl));
        Raise(nameof(ShowSaturationControl));
        Raise(nameof(ShowGammaControl));
        Raise(nameof(ShowSetPrimaryControl));
        Raise(nameof(ShowHdrControl));
        Raise(nameof(ShowWindowsTopologyControl));
        Raise(nameof(ShowChillControl));
        Raise(nameof(ChillBrightnessPercent));
        Raise(nameof(IsChillBrightnessPercentVisible));
        Raise(nameof(ShowFocusControl));
        Raise(nameof(FocusBrightnessPercent));
        Raise(nameof(FocusFollowCursor));
        Raise(nameof(FocusLockMode));
        Raise(nameof(IsFocusBrightnessPercentVisible));
        Raise(nameof(CheckForUpdatesAutomatically));
        Raise(nameof(SendAnonymousUsageStats));
        Raise(nameof(GlobalScheduleEnabled));
        Raise(nameof(GlobalScheduleStart));
        Raise(nameof(GlobalScheduleEnd));
        Raise(nameof(HotkeyBrightnessStep));
        Raise(nameof(ShowOsd));
        Raise(nameof(SelectedTheme));
        Raise(nameof(SelectedLanguage));
    }

    /// <summary>
    /// Shows the checking text, then either the no-update text or the available version. Without an
    /// update callback it does nothing.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_checkForUpdates is null)
        {
            return;
        }
        UpdateCheckStatus = Localizer.Get(UiStrings.CheckingForUpdates);
        var update = await _checkForUpdates();
        UpdateCheckStatus = update is null
            ? Localizer.Get(UiStrings.NoUpdateAvailable)
            : Localizer.Get(UiStrings.UpdateAvailableFormat(), update.Version);
    }

    /// <summary>
    /// Snapshots and live monitors are captured before anything is cleared. Then startup
    /// registration is turned off, the settings are reset in place, the store is cleared and
    /// localization is re-applied. Monitors get new editors with fresh profiles that hold only
    /// their stable id. Presets, selections and disconnected displays are emptied, and all bindings
    /// are raised.
    /// </summary>
    internal async Task ResetSettingsAsync()
    {
        if (!_confirmReset())
        {
            Status = Localizer.Get(UiStrings.ResetCancelled);
            return;
        }
        var snapshots = Monitors.Select(monitor => monitor.Snapshot).ToArray();
        var liveMonitors = Monitors.ToDictionary(monitor => monitor.Id, monitor => monitor.LiveMonitor, StringComparer.OrdinalIgnoreCase);
        _startup.SetEnabled(false);
        ResetSettingsValues(_settings);
        await _store.ClearAsync(default);
        Localizer.ApplyLanguage(_settings.Language);
        RefreshLocalization();
        foreach (var hotkey in Hotkeys)
        {
            hotkey.RefreshLocalization();
        }
        Presets.Clear();
        SelectedPreset = null;
        Monitors.Clear();
        foreach (var snapshot in snapshots)
        {
            liveMonitors.TryGetValue(snapshot.Identity.StableId, out var liveMonitor);
            Monitors.Add(new MonitorEditorViewModel(
                snapshot,
                new MonitorProfile { StableId = snapshot.Identity.StableId },
                _control,
                message => Status = message,
                liveMonitor,
                null,
                null));
        }
        SelectedMonitor = null;
        DisconnectedDisplays.Clear();
        Automations.Rebuild(null);
        SyncPreventSleepMode();
        RaiseAllSettingsChanged();
        _settingsChanged();
        Status = Localizer.Get(UiStrings.SettingsResetDone);
    }

    /// <summary>
    /// Copies the default values into the existing instance instead of replacing it, so every
    /// holder of this AppSettings object sees the reset.
    /// </summary>
    internal static void ResetSettingsValues(AppSettings settings)
    {
        settings.Version = 19;
        settings.CopyFrom(new AppSettings());
    }

    /// <summary>
    /// A DispatcherTimer repeats until stopped, so the tick stops it first. Each debounce then
    /// produces exactly one save.
    /// </summary>
    private async void OnAutoSaveTimerTick(object? sender, EventArgs e)
    {
        _settingsDeferred.Stop();
        await SaveSettingsAsync();
    }

    private void OnPreventSleepTimerTick(object? sender, EventArgs e)
    {
        Raise(nameof(PreventSleepRemaining));
    }

    /// <summary>
    /// New editors are tracked and removed ones untracked, and Replace does both. A Reset untracks
    /// every tracked monitor that is no longer present, which after Clear means all of them. Any
    /// change schedules a save.
    /// </summary>
    private void OnMonitorsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && e.NewItems is not null)
        {
            foreach (MonitorEditorViewModel monitor in e.NewItems)
            {
                TrackMonitor(monitor);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && e.OldItems is not null)
        {
            foreach (MonitorEditorViewModel monitor in e.OldItems)
            {
                UntrackMonitor(monitor);
            }
        }
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var monitor in _monitorCollectionHandlers.ToArray())
            {
                if (!Monitors.Contains(monitor))
                {
                    UntrackMonitor(monitor);
                }
            }
        }
        ScheduleAutoSave();
    }

    /// <summary>
    /// Same tracking scheme as monitors. Automation rows and hotkey conflicts are also recomputed,
    /// because presets appear in both.
    /// </summary>
    private void OnPresetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && e.NewItems is not null)
        {
            foreach (PresetEditorViewModel preset in e.NewItems)
            {
                TrackPreset(preset);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && e.OldItems is not null)
        {
            foreach (PresetEditorViewModel preset in e.OldItems)
            {
                UntrackPreset(preset);
            }
        }
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var preset in _presetCollectionHandlers.ToArray())
            {
                if (!Presets.Contains(preset))
                {
                    UntrackPreset(preset);
                }
            }
        }
        Automations?.Rebuild(null);
        RefreshHotkeyConflicts();
        ScheduleAutoSave();
    }

    /// <summary>
    /// Every raised property of this view model schedules a save unless its name is on the
    /// exclusion list. Settings setters rely on this instead of calling ScheduleAutoSave
    /// themselves.
    /// </summary>
    private void OnOwnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not null && AutomationListProperties.Contains(e.PropertyName))
        {
            return;
        }
        ScheduleAutoSave();
    }
}
