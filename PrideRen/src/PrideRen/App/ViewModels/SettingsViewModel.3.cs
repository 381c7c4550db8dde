/*
 * Backs the settings window by exposing one shared AppSettings object as bindable properties,
 * keeping monitor and preset editor view models in step with detected displays, and writing
 * changes back through the settings store. Most setters write straight into that settings object
 * and raise a change notification. A handler on the object's own PropertyChanged, plus handlers
 * attached to monitor, input, feature, preset, assignment and hotkey editors, funnels edits into
 * ScheduleAutoSave. ScheduleAutoSave restarts a 600 ms dispatcher timer whose tick calls
 * SaveAsync. The attach and detach methods store each delegate in dictionaries keyed by the child,
 * so exactly that delegate can be removed when the child leaves its collection or when Dispose
 * runs. Detection results enter through ApplyDetectedMonitors, which suppresses auto-save while it
 * rebuilds the editors in stored display order.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.App.Mvvm;
using PrideRen.App.SystemServices;
using PrideRen.App.Views;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using Adapters;
using StringTables;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Implements IDisposable because it subscribes to its own events and to its children's events, and
/// owns two dispatcher timers; Dispose unhooks and stops all of them.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Property names whose notifications must not schedule an auto-save; the self PropertyChanged
    /// handler at the end of the constructor checks membership by exact string. Entries written
    /// with nameof follow renames. Entries loaded from StringTable match only the text they load.
    /// Any raised name missing from this set triggers a save 600 ms after the last such raise.
    /// </summary>
    private static readonly HashSet<string> UiOnlyPropertyNames = new()
    {
        nameof(SelectedSection),
        nameof(Status),
        nameof(UpdateCheckStatus),
        nameof(SelectedMonitor),
        nameof(HasSelectedMonitor),
        nameof(NoMonitorSelected),
        nameof(ShowSelectMonitorHint),
        nameof(SelectedPreset),
        nameof(HasSelectedPreset),
        nameof(NoPresetSelected),
        StringTable.LoadString3763(),
        StringTable.LoadString3764(),
        StringTable.LoadString3760(),
        StringTable.LoadString3761(),
        nameof(IsGlobalScheduleValid),
        StringTable.LoadString3751(),
        StringTable.LoadString3752(),
        StringTable.fb(),
        StringTable.LoadString3781(),
        StringTable.LoadString3758(),
        StringTable.LoadString3759(),
        StringTable.ajn(),
        nameof(PreventSleepCustomMinutes),
        nameof(PreventSleepRemaining)
    };

    /// <summary>
    /// Maps each subscribed child to the delegate it received, so a child is subscribed at most
    /// once and UnsubscribeEditableChild can remove the identical delegate; a newly created lambda
    /// would not match on -=.
    /// </summary>
    private readonly Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler> forwardedChildHandlers = new();
    /// <summary>
    /// Monitor bookkeeping: the attached editors, the input and feature editors subscribed under
    /// each one, and the CollectionChanged delegates hooked onto each editor's Inputs and Features,
    /// kept so DetachMonitor can unhook the same instances.
    /// </summary>
    private readonly HashSet<MonitorEditorViewModel> monitorEditors = new();
    private readonly Dictionary<MonitorEditorViewModel, HashSet<InputEditorViewModel>> monitorInputEditors = new();
    private readonly Dictionary<MonitorEditorViewModel, HashSet<FeatureToggleViewModel>> monitorFeatureEditors = new();
    private readonly Dictionary<MonitorEditorViewModel, NotifyCollectionChangedEventHandler> monitorInputsChanged = new();
    private readonly Dictionary<MonitorEditorViewModel, NotifyCollectionChangedEventHandler> monitorFeaturesChanged = new();
    /// <summary>
    /// Preset bookkeeping goes one level deeper than the monitor side: presets hold assignments and
    /// assignments hold features. assignmentEditors is a single set across all presets, so a second
    /// attach of the same assignment is ignored.
    /// </summary>
    private readonly HashSet<PresetEditorViewModel> presetEditors = new();
    private readonly Dictionary<PresetEditorViewModel, HashSet<PresetAssignmentViewModel>> presetAssignments = new();
    private readonly HashSet<PresetAssignmentViewModel> assignmentEditors = new();
    private readonly Dictionary<PresetAssignmentViewModel, HashSet<PresetFeatureViewModel>> assignmentFeatures = new();
    private readonly Dictionary<PresetEditorViewModel, PropertyChangedEventHandler> presetChildrenChanged = new();
    private readonly Dictionary<PresetEditorViewModel, PropertyChangedEventHandler> presetHotkeyChanged = new();
    private readonly Dictionary<PresetEditorViewModel, NotifyCollectionChangedEventHandler> presetAssignmentsChanged = new();
    private readonly Dictionary<PresetAssignmentViewModel, NotifyCollectionChangedEventHandler> assignmentFeaturesChanged = new();
    /// <summary>
    /// Optional callback run each time ScheduleAutoSave restarts the timer; it is skipped while
    /// suppressAutoSave is set.
    /// </summary>
    private readonly Action? autoSaveScheduled;
    /// <summary>
    /// The three top-level handlers are kept in fields so Dispose can remove the same lambdas; they
    /// stay null until the end of the constructor.
    /// </summary>
    private NotifyCollectionChangedEventHandler? monitorsChangedHandler;
    private NotifyCollectionChangedEventHandler? presetsChangedHandler;
    private PropertyChangedEventHandler? selfPropertyChangedHandler;
    private readonly AppSettings settings;
    private readonly ISettingsStore store;
    private readonly IMonitorControlService control;
    private readonly IStartupService startup;
    private readonly ILocalLog log;
    /// <summary>
    /// Called after a save, import, reset or language change, and by the Show*Control setters,
    /// which notify at once instead of waiting for the debounced save.
    /// </summary>
    private readonly Action settingsChanged;
    /// <summary>
    /// exportSettings, importSettings and the three confirmation callbacks get defaults in the
    /// constructor; checkForUpdates, identifyDisplays and refreshDisplays stay null when not
    /// supplied, and their commands' CanExecute then returns false.
    /// </summary>
    private readonly Func<Task<string?>> exportDiagnostics;
    private readonly Func<Task<string?>> exportSettings;
    private readonly Func<Task<bool>> importSettings;
    private readonly Func<bool> confirmReset;
    private readonly Func<bool> confirmEnablePowerControl;
    private readonly Func<string, bool> confirmDeletePreset;
    private readonly Func<Task<UpdateInfo?>>? checkForUpdates;
    private readonly Action? identifyDisplays;
    private readonly Func<Task<SettingsDisplayRefreshResult>>? refreshDisplays;
    private readonly IApplicationProcessProvider? applicationProcessProvider;
    private readonly IApplicationLayerController? applicationLayerController;
    /// <summary>
    /// Clock and zone used by the prevent-sleep logic; both are injectable and default to
    /// DateTimeOffset.UtcNow and TimeZoneInfo.Local.
    /// </summary>
    private readonly Func<DateTimeOffset> utcNow;
    private readonly TimeZoneInfo timeZone;
    /// <summary>
    /// Debounce timer: every edit restarts it, so a burst of edits produces one save 600 ms after
    /// the last of them.
    /// </summary>
    private readonly DispatcherTimer autoSaveTimer;
    private readonly DispatcherTimer preventSleepTimer;
    /// <summary>
    /// Set true only inside ApplyDetectedMonitors, so rebuilding Monitors and Presets from a
    /// detection pass does not schedule a save.
    /// </summary>
    private bool suppressAutoSave;
    /// <summary>
    /// True while displays are being enumerated; drives IsDetecting, IsWaitingForMonitors and
    /// HasNoMonitors. ApplyMonitorsCore clears it when detection completes, and so does
    /// RefreshDisplaysAsync.
    /// </summary>
    private bool isDetecting;
    private string status = string.Empty;
    private SettingsSection selectedSection;
    private MonitorEditorViewModel? selectedMonitor;
    private PresetEditorViewModel? selectedPreset;
    private string updateCheckStatus = string.Empty;
    /// <summary>
    /// Recomputed on each detection pass from the live monitors, and false when none are present.
    /// </summary>
    private bool anySaturationSupported;
    /// <summary>
    /// selectedPreventSleepMode is also written directly by SyncPreventSleepEditor and
    /// RebuildPreventSleepOptions. Going around the setter means resyncing from settings does not
    /// call ApplyPreventSleepMode, which would overwrite the stored deadline.
    /// </summary>
    private PreventSleepModeOption? selectedPreventSleepMode;
    private string preventSleepUntilLocalTime = string.Empty;
    /// <summary>
    /// Starts at 90 minutes, inside the 5 to 1440 range that the property setter enforces.
    /// </summary>
    private int preventSleepCustomMinutes = 90;
    private const int MinimumPreventSleepMinutes = 5;
    /// <summary>
    /// Upper bound of 24 * 60 = 1440 minutes, one day.
    /// </summary>
    private const int MaximumPreventSleepMinutes = 24 * 60;
    private AutomationsViewModel? automations;

    /// <summary>
    /// String keys for the seven prevent-sleep options. ApplyPreventSleepMode,
    /// CurrentPreventSleepKey and the visibility properties compare them by string equality, and
    /// every read of these getters calls StringTable again.
    /// </summary>
    private static string OffModeKey => StringTable.LoadString3753();
    private static string IndefiniteModeKey => StringTable.LoadString3754();
    private static string ThirtyMinutesModeKey => StringTable.LoadString3755();
    private static string OneHourModeKey => StringTable.LoadString3756();
    private static string TwoHoursModeKey => StringTable.LoadString3757();
    private static string UntilTimeModeKey => StringTable.ajo();
    private static string CustomDurationModeKey => StringTable.ajp();

    /// <summary>
    /// Editors for the currently shown monitors in display order; the CollectionChanged handler set
    /// up in the constructor attaches and detaches them and schedules a save.
    /// </summary>
    public ObservableCollection<MonitorEditorViewModel> Monitors { get; } = new();
    public ObservableCollection<string> DisconnectedMonitorNames { get; } = new();
    public ObservableCollection<PresetEditorViewModel> Presets { get; } = new();
    /// <summary>
    /// Preset choices for the automation pickers. RebuildPresetOptions puts the no-preset entry at
    /// index 0, and FindPresetOption falls back to that entry.
    /// </summary>
    public ObservableCollection<PresetSelectionOption> AutomationPresetOptions { get; } = new();

    /// <summary>
    /// Null until near the end of the constructor, so code that can run during construction, such
    /// as ApplyMonitorsCore, reaches it through ?.
    /// </summary>
    public AutomationsViewModel? Automations
    {
        get => automations;
        private set => automations = value;
    }

    /// <summary>
    /// Five fixed thresholds from 10 to 50 percent in steps of 10. SelectedLowBatteryThreshold
    /// looks up the stored percent here with First, so the stored value has to be one of these
    /// five.
    /// </summary>
    public IReadOnlyList<BatteryThresholdOption> LowBatteryThresholdOptions { get; } = new ReadOnlyArrayList<BatteryThresholdOption>(new[]
    {
        new BatteryThresholdOption(10, StringTable.ahG()),
        new BatteryThresholdOption(20, StringTable.ahg()),
        new BatteryThresholdOption(30, StringTable.ahH()),
        new BatteryThresholdOption(40, StringTable.ahh()),
        new BatteryThresholdOption(50, StringTable.ahI())
    });

    public ObservableCollection<PreventSleepModeOption> PreventSleepModeOptions { get; } = new();
    public IReadOnlyList<DiagnosticEntry> Diagnostics { get; }
    public string ApplicationVersion { get; } = VersionProvider.A();
    /// <summary>
    /// The updates section is shown only when the app is not running as a packaged app.
    /// </summary>
    public bool ShowUpdatesSection => !PrideRen.Windows.SystemServices.AppPackageInfo.IsPackaged;
    public ObservableCollection<HotkeyEditorViewModel> Hotkeys { get; }
    public ObservableCollection<ThemeOption> ThemeOptions { get; } = new();
    public ObservableCollection<LanguageOption> LanguageOptions { get; } = new();
    public RelayCommand ViewSelectedPresetShortcutCommand { get; }
    public RelayCommand ViewSelectedPresetAutomationsCommand { get; }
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

    /// <summary>
    /// Construction order matters. Fields and timers come first, then the theme and prevent-sleep
    /// options that SyncPreventSleepEditor needs, then the commands, then the first
    /// ApplyDetectedMonitors pass, then Automations. The attach loops and collection and self
    /// handlers come last, so the initial population of Monitors and Presets runs through none of
    /// them and schedules no save.
    /// </summary>
    public SettingsViewModel(AppSettings settings, IEnumerable<MonitorItemViewModel> monitorItems, ISettingsStore store, IMonitorControlService control, IStartupService startup, ILocalLog log, Action settingsChanged, Func<Task<string?>> exportDiagnostics, Func<Task<string?>>? exportSettings = null, Func<Task<bool>>? importSettings = null, Func<bool>? confirmReset = null, Func<bool>? confirmEnablePowerControl = null, Func<Task<UpdateInfo?>>? checkForUpdates = null, Action? identifyDisplays = null, Func<DateTimeOffset>? utcNow = null, TimeZoneInfo? timeZone = null, Func<string, bool>? confirmDeletePreset = null, Func<Task<SettingsDisplayRefreshResult>>? refreshDisplays = null, bool isDetecting = true, IApplicationProcessProvider? applicationProcessProvider = null, IApplicationLayerController? applicationLayerController = null, Action? autoSaveScheduled = null)
    {
        this.settings = settings;
        this.store = store;
        this.control = control;
        this.startup = startup;
        this.log = log;
        this.settingsChanged = settingsChanged;
        this.exportDiagnostics = exportDiagnostics;
        // Missing export and import callbacks become no-ops reporting cancellation: a null path
        // and a false result.
        this.exportSettings = exportSettings ?? (() => Task.FromResult<string?>(null));
        this.importSettings = importSettings ?? (() => Task.FromResult(false));
        this.checkForUpdates = checkForUpdates;
        this.applicationProcessProvider = applicationProcessProvider;
        this.applicationLayerController = applicationLayerController;
        this.autoSaveScheduled = autoSaveScheduled;
        this.identifyDisplays = identifyDisplays;
        this.refreshDisplays = refreshDisplays;
        // When the caller passes false, the ApplyDetectedMonitors call below treats detection as
        // complete, and an empty list then reads as having no monitors instead of still waiting.
        this.isDetecting = isDetecting;
        // Initial text only; ApplyMonitorsCore replaces it once monitors are applied, and the
        // no-monitor branch below replaces it when none were given.
        status = Localizer.Translate("Monitors.Detecting");
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.timeZone = timeZone ?? TimeZoneInfo.Local;
        autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The handler stops the timer first so one burst saves once. A failed save shows its
        // message in Status instead of escaping this async event handler.
        autoSaveTimer.Tick += async (_, _) =>
        {
            autoSaveTimer.Stop();
            try
            {
                await SaveAsync();
            }
            catch (Exception exception)
            {
                Status = Localizer.TranslateFormat("Settings.Failed", exception.Message);
            }
        };
        // The prevent-sleep timer only re-raises PreventSleepRemaining so the bound text is
        // recomputed from utcNow; it never changes settings.
        preventSleepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        preventSleepTimer.Tick += (_, _) => Raise(nameof(PreventSleepRemaining));
        // RebuildThemeOptions also builds PreventSleepModeOptions. SyncPreventSleepEditor then
        // selects the option matching the stored settings and fills the HH:mm editor, and
        // RefreshPreventSleepTimer starts the countdown only when a deadline is stored.
        RebuildThemeOptions();
        SyncPreventSleepEditor();
        RefreshPreventSleepTimer();
        this.confirmReset = confirmReset ?? (() => ConfirmDialogWindow.Ask(Localizer.Translate("Confirm.ResetTitle"), Localizer.Translate("Confirm.ResetMessage"), Localizer.Translate(StringTable.ch()), Localizer.Translate("Confirm.Cancel"), true));
        // When no callback is supplied, the delete prompt shows the message that DeletePreset
        // builds as the dialog body.
        this.confirmDeletePreset = confirmDeletePreset ?? (name => ConfirmDialogWindow.Ask(Localizer.Translate("Presets.DeleteConfirmTitle"), name, Localizer.Translate("Presets.DeleteConfirmAction"), Localizer.Translate("Confirm.Cancel"), false));
        this.confirmEnablePowerControl = confirmEnablePowerControl ?? (() => ConfirmDialogWindow.Ask(Localizer.Translate("Confirm.EnablePowerTitle"), Localizer.Translate("Confirm.EnablePowerMessage"), Localizer.Translate(StringTable.ch()), Localizer.Translate("Confirm.Cancel"), false));
        // Shares the log's recent-entries list; a language change refreshes its default collection
        // view so entries are shown again with the new translations.
        Diagnostics = log.Recent;
        // Three fixed hotkey editors, each with a getter and a setter over
        // settings.HotkeyBindings. The brightness pair matches only bindings whose target is
        // exactly all-connected, so setting one replaces those bindings and leaves brightness
        // bindings with other targets alone. Toggle-window passes no predicate, so setting it
        // removes every existing toggle-window binding before adding the new one.
        Hotkeys = new ObservableCollection<HotkeyEditorViewModel>
        {
            new(StringTable.FU(),
                () => FindHotkeyGesture<BrightnessUpHotkeyAction>(binding => HotkeyBindingSettings.HasExactAllConnectedTarget(binding)),
                gesture => SetSingleHotkey(gesture, () => new BrightnessUpHotkeyAction(), binding => HotkeyBindingSettings.HasExactAllConnectedTarget(binding), () => new AllConnectedTarget()),
                HotkeyActionKind.Brightness),
            new(StringTable.FV(),
                () => FindHotkeyGesture<BrightnessDownHotkeyAction>(binding => HotkeyBindingSettings.HasExactAllConnectedTarget(binding)),
                gesture => SetSingleHotkey(gesture, () => new BrightnessDownHotkeyAction(), binding => HotkeyBindingSettings.HasExactAllConnectedTarget(binding), () => new AllConnectedTarget()),
                HotkeyActionKind.Brightness),
            new(StringTable.FW(), () => FindHotkeyGesture<ToggleWindowHotkeyAction>(), gesture => SetSingleHotkey(gesture, () => new ToggleWindowHotkeyAction()), HotkeyActionKind.ToggleWindow)
        };
        // CanExecute delegates read SelectedPreset and SelectedMonitor; RebuildPresetCommands and
        // NotifyMonitorSelectionChanged raise CanExecuteChanged whenever those values change.
        AddPresetCommand = new RelayCommand(AddPreset);
        DuplicatePresetCommand = new RelayCommand(DuplicatePreset, () => SelectedPreset is not null);
        DeletePresetCommand = new RelayCommand(DeletePreset, () => SelectedPreset is not null);
        ViewSelectedPresetShortcutCommand = new RelayCommand(ViewSelectedPresetShortcut, () => SelectedPreset is not null);
        ViewSelectedPresetAutomationsCommand = new RelayCommand(ViewSelectedPresetAutomations, CanViewSelectedPresetAutomations);
        MovePresetUpCommand = new RelayCommand(() => MovePreset(-1), () => SelectedPreset is not null);
        MovePresetDownCommand = new RelayCommand(() => MovePreset(1), () => SelectedPreset is not null);
        MoveMonitorUpCommand = new RelayCommand(() => MoveMonitor(-1), CanMoveMonitorUp);
        MoveMonitorDownCommand = new RelayCommand(() => MoveMonitor(1), CanMoveMonitorDown);
        // A null path from the callback counts as cancellation; any exception becomes a status
        // message instead of propagating from the command.
        ExportDiagnosticsCommand = new AsyncRelayCommand(async () =>
        {
            Status = Localizer.Translate("Diagnostics.Exporting");
            try
            {
                var path = await this.exportDiagnostics();
                Status = path is null ? Localizer.Translate("Diagnostics.ExportCancelled") : Localizer.TranslateFormat("Diagnostics.Exported", path);
            }
            catch (Exception exception)
            {
                Status = Localizer.TranslateFormat("Diagnostics.Failed", exception.Message);
            }
        });
        ExportSettingsCommand = new AsyncRelayCommand(async () =>
        {
            Status = Localizer.Translate("Settings.Exporting");
            try
            {
                var path = await this.exportSettings();
                Status = path is null ? Localizer.Translate("Settings.ExportCancelled") : Localizer.TranslateFormat("Settings.Exported", path);
            }
            catch (Exception exception)
            {
                Status = Localizer.TranslateFormat("Diagnostics.Failed", exception.Message);
            }
        });
        // importSettings takes no arguments, so a successful import shows up only through the
        // shared settings object. ReloadSettings rebuilds editors and options from that object
        // before settingsChanged notifies the rest of the app.
        ImportSettingsCommand = new AsyncRelayCommand(async () =>
        {
            Status = Localizer.Translate("Settings.Importing");
            try
            {
                if (!await this.importSettings())
                {
                    Status = Localizer.Translate("Settings.ImportCancelled");
                    return;
                }

                ReloadSettings();
                this.settingsChanged();
                Status = Localizer.Translate("Settings.Imported");
            }
            catch (Exception exception)
            {
                Status = Localizer.TranslateFormat("Settings.Failed", exception.Message);
            }
        });
        ResetSettingsCommand = new AsyncRelayCommand(ResetSettingsAsync);
        // CheckForUpdates and RefreshDisplays stay disabled while their callback is null.
        // IdentifyDisplays also needs at least one monitor, and NotifyMonitorSelectionChanged
        // re-raises its CanExecute.
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync, () => this.checkForUpdates is not null);
        RefreshDisplaysCommand = new AsyncRelayCommand(RefreshDisplaysAsync, () => this.refreshDisplays is not null);
        IdentifyDisplaysCommand = new RelayCommand(() => this.identifyDisplays?.Invoke(), () => HasMonitors && this.identifyDisplays is not null);
        // While detection is still running the list may be empty; IsDetecting then stays true
        // until a later ApplyDetectedMonitors call with detection completed.
        ApplyDetectedMonitors(monitorItems, detectionCompleted: isDetecting is false);

        // With no monitors, ApplyMonitorsCore takes its early return and never loads presets, so
        // they are loaded here. With monitors, ApplyMonitorsCore loads them itself while Presets
        // is still empty.
        if (HasMonitors is false)
        {
            ApplyPresets(settings.Presets);
            Status = Localizer.Translate("Monitors.NoneFound");
        }

        // Built after monitors and presets exist. It receives lazy accessors for Monitors and
        // IsDetecting and OnSaved as a callback; its timer refresh is enabled only while the
        // Automations section is selected.
        Automations = new AutomationsViewModel(this.settings, () => Monitors.ToArray(), () => IsDetecting, OnSaved, null, applicationProcessProvider, applicationLayerController);
        Automations.SetRefreshEnabled(SelectedSection == SettingsSection.Automations);
        RebuildPresetCommands();
        NotifyMonitorSelectionChanged();
        // Existing children are attached here by hand because the collection handlers below are
        // not subscribed yet; each Attach method ignores a child it already tracks.
        foreach (var hotkey in Hotkeys) SubscribeEditableChild(hotkey);
        foreach (var monitor in Monitors) AttachMonitor(monitor);
        foreach (var preset in Presets) AttachPreset(preset);
        // A Replace reaches both branches, attaching the new editor and detaching the old one. A
        // Reset carries no item lists, so tracked editors no longer in Monitors are detached
        // instead. A Move changes no subscriptions. Every event schedules a save, which does
        // nothing while suppressAutoSave is set.
        monitorsChangedHandler = (_, args) =>
        {
            if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && args.NewItems is not null)
            {
                foreach (MonitorEditorViewModel monitor in args.NewItems)
                {
                    AttachMonitor(monitor);
                }
            }

            if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && args.OldItems is not null)
            {
                foreach (MonitorEditorViewModel monitor in args.OldItems)
                {
                    DetachMonitor(monitor);
                }
            }

            if (args.Action is NotifyCollectionChangedAction.Reset)
            {
                foreach (var monitor in monitorEditors.ToArray())
                {
                    if (!Monitors.Contains(monitor))
                    {
                        DetachMonitor(monitor);
                    }
                }
            }

            ScheduleAutoSave();
        };
        Monitors.CollectionChanged += monitorsChangedHandler;
        // Same add, remove and reset handling as for monitors. Every preset change also rebuilds
        // the picker options and the automation rows, so added, removed and reordered presets
        // appear there.
        presetsChangedHandler = (_, args) =>
        {
            if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && args.NewItems is not null)
            {
                foreach (PresetEditorViewModel preset in args.NewItems)
                {
                    AttachPreset(preset);
                }
            }

            if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && args.OldItems is not null)
            {
                foreach (PresetEditorViewModel preset in args.OldItems)
                {
                    DetachPreset(preset);
                }
            }

            if (args.Action is NotifyCollectionChangedAction.Reset)
            {
                foreach (var preset in presetEditors.ToArray())
                {
                    if (!Presets.Contains(preset))
                    {
                        DetachPreset(preset);
                    }
                }
            }

            RebuildPresetOptions();
            Automations?.Rebuild(null);
            ScheduleAutoSave();
        };
        Presets.CollectionChanged += presetsChangedHandler;
        // Any raised name outside UiOnlyPropertyNames schedules a save; a null name, which can
        // signal a change to all properties, also schedules one.
        selfPropertyChangedHandler = (_, args) =>
        {
            if (args.PropertyName is not null && UiOnlyPropertyNames.Contains(args.PropertyName))
            {
                return;
            }

            ScheduleAutoSave();
        };
        PropertyChanged += selfPropertyChangedHandler;
    }

    public bool HasMonitors => Monitors.Count > 0;
    public bool IsDetecting => isDetecting;
    /// <summary>
    /// These separate still detecting with no monitors yet (waiting) from detection finished with
    /// none found.
    /// </summary>
    public bool IsWaitingForMonitors => IsDetecting && HasMonitors is false;
    public bool HasNoMonitors => IsDetecting is false && HasMonitors is false;
    public bool HasDisconnectedMonitors => DisconnectedMonitorNames.Count > 0;
    public bool ShowSelectMonitorHint => HasMonitors && SelectedMonitor is null;

    /// <summary>
    /// Plain pass-through: no range check and no equality check, so every assignment raises and,
    /// through the self handler, schedules a save. The other pass-through setters below follow the
    /// same pattern.
    /// </summary>
    public int CommandDelayMilliseconds
    {
        get => settings.CommandDelayMilliseconds;
        set
        {
            settings.CommandDelayMilliseconds = value;
            Raise();
        }
    }

    public int CommandTimeoutMilliseconds
    {
        get => settings.CommandTimeoutMilliseconds;
        set
        {
            settings.CommandTimeoutMilliseconds = value;
            Raise();
        }
    }

    public bool StartWithWindows
    {
        get => settings.StartWithWindows;
        set
        {
            settings.StartWithWindows = value;
            Raise();
        }
    }

    public bool StartMinimized
    {
        get => settings.StartMinimized;
        set
        {
            settings.StartMinimized = value;
            Raise();
        }
    }

    /// <summary>
    /// Setting this directly always clears the deadline, so on means indefinite.
    /// SyncPreventSleepEditor then reselects Off or Indefinite, and RefreshPreventSleepTimer stops
    /// the countdown because no deadline remains.
    /// </summary>
    public bool PreventSystemSleep
    {
        get => settings.PreventSystemSleep;
        set
        {
            settings.PreventSystemSleep = value;
            settings.PreventSystemSleepUntilUtc = null;
            SyncPreventSleepEditor();
            Raise();
            Raise(nameof(SelectedPreventSleepMode));
            Raise(StringTable.ajn());
            Raise(nameof(PreventSleepRemaining));
            RefreshPreventSleepTimer();
        }
    }

    public PreventSleepModeOption? SelectedPreventSleepMode
    {
        get => selectedPreventSleepMode;
        set
        {
            // A null value is ignored. Choosing the already selected option does nothing because
            // Set reports no change, so ApplyPreventSleepMode runs only on a real switch.
            if (value is null || Set(ref selectedPreventSleepMode, value, nameof(SelectedPreventSleepMode)) is false)
            {
                return;
            }

            ApplyPreventSleepMode(value);
        }
    }

    public string PreventSleepUntilLocalTime
    {
        get => preventSleepUntilLocalTime;
        set
        {
            // Edited text is applied only while Until-time mode is selected; otherwise it is kept
            // for later. Unparseable text leaves the stored deadline unchanged, because
            // ApplyPreventSleepMode writes settings only when TryParseExact succeeds.
            if (Set(ref preventSleepUntilLocalTime, value, nameof(PreventSleepUntilLocalTime)) is false)
            {
                return;
            }

            if (selectedPreventSleepMode?.Key == UntilTimeModeKey)
            {
                ApplyPreventSleepMode(selectedPreventSleepMode);
            }
        }
    }

    public int PreventSleepCustomMinutes
    {
        get => preventSleepCustomMinutes;
        set
        {
            // Examples: 3 is stored as 5 and 2000 as 1440. A value whose clamped result equals the
            // current one raises nothing and reapplies nothing.
            var normalized = Math.Clamp(value, MinimumPreventSleepMinutes, MaximumPreventSleepMinutes);
            if (Set(ref preventSleepCustomMinutes, normalized, nameof(PreventSleepCustomMinutes)) is false)
            {
                return;
            }

            // Only Custom mode turns a new duration into a deadline, measured from the current
            // time.
            if (selectedPreventSleepMode?.Key == CustomDurationModeKey)
            {
                ApplyPreventSleepMode(selectedPreventSleepMode);
            }
        }
    }

    public bool IsPreventSleepUntilTimeVisible => selectedPreventSleepMode?.Key == UntilTimeModeKey;
    public bool IsPreventSleepCustomDurationVisible => selectedPreventSleepMode?.Key == CustomDurationModeKey;

    /// <summary>
    /// Human-readable duration remaining until the current manual-mode expires,
    /// or empty when the mode is not time-bounded. Recomputed from
    /// <see cref="utcNow"/> each time it is raised, so it stays stale between the
    /// timer's own 15-second ticks but never re-reads a cached snapshot.
    /// </summary>
    public string PreventSleepRemaining
    {
        get
        {
            // Empty when sleep prevention is off, or on without a deadline, which is the
            // indefinite mode.
            if (settings.PreventSystemSleep is false || settings.PreventSystemSleepUntilUtc is not { } expiresAt)
            {
                return string.Empty;
            }

            var remaining = expiresAt - utcNow();
            // Covers a deadline that has passed while the setting is still on; the format then
            // receives a fixed StringTable value in place of a duration.
            if (remaining <= TimeSpan.Zero)
            {
                return Localizer.TranslateFormat("SleepMode.RemainingFormat", StringTable.ajQ());
            }

            // Minutes round up with a floor of 1. Example: 61 min 10 s remaining gives ceil(61.17)
            // = 62, so hours = 1 and minutes = 2; 20 s remaining gives 1 minute. Hours are not
            // split into days.
            var totalMinutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            // Under an hour only the minutes part is shown. From an hour up both parts are shown,
            // even a zero minutes part: 120 minutes gives hours 2, minutes 0.
            var duration = hours <= 0
                ? $"{minutes}{StringTable.ajq()}"
                : $"{hours}{StringTable.ajR()}{minutes}{StringTable.ajq()}";

            return Localizer.TranslateFormat("SleepMode.RemainingFormat", duration);
        }
    }

    public PresetSelectionOption? SelectedBatteryPreset
    {
        // The getter maps the preset id of the automation that FindAutomation returns for this
        // trigger type to an option, and falls back to the no-preset entry. The setter ignores
        // null and leaves the write to Automations, which exists once the constructor has
        // finished. The five pickers that follow work the same way.
        get => FindPresetOption(AutomationSettings.FindAutomation<BatteryAutomationTrigger>(settings)?.PresetId);
        set { if (value is not null) { Automations!.SetLegacySingletonPreset(AutomationRuleKind.Battery, value.PresetId); Raise(nameof(SelectedBatteryPreset)); } }
    }

    public PresetSelectionOption? SelectedAcPowerPreset
    {
        get => FindPresetOption(AutomationSettings.FindAutomation<AcPowerAutomationTrigger>(settings)?.PresetId);
        set { if (value is not null) { Automations!.SetLegacySingletonPreset(AutomationRuleKind.AcPower, value.PresetId); Raise(nameof(SelectedAcPowerPreset)); } }
    }

    /// <summary>
    /// Uses 30 percent when no low-battery automation exists or its trigger is not a
    /// LowBatteryAutomationTrigger. The percent must match one of LowBatteryThresholdOptions for
    /// First to find it. There is no setter here.
    /// </summary>
    public BatteryThresholdOption SelectedLowBatteryThreshold => LowBatteryThresholdOptions.First(option => option.Percent == ((AutomationSettings.FindAutomation<LowBatteryAutomationTrigger>(settings)?.Trigger as LowBatteryAutomationTrigger)?.ThresholdPercent ?? 30));

    public PresetSelectionOption? SelectedLowBatteryPreset
    {
        get => FindPresetOption(AutomationSettings.FindAutomation<LowBatteryAutomationTrigger>(settings)?.PresetId);
        set { if (value is not null) { Automations!.SetLegacySingletonPreset(AutomationRuleKind.LowBattery, value.PresetId); Raise(nameof(SelectedLowBatteryPreset)); } }
    }

    public PresetSelectionOption? SelectedSessionLockPreset
    {
        get => FindPresetOption(AutomationSettings.FindAutomation<SessionLockAutomationTrigger>(settings)?.PresetId);
        set { if (value is not null) { Automations!.SetLegacySingletonPreset(AutomationRuleKind.SessionLock, value.PresetId); Raise(nameof(SelectedSessionLockPreset)); } }
    }

    public PresetSelectionOption? SelectedSessionUnlockPreset
    {
        get => FindPresetOption(AutomationSettings.FindAutomation<SessionUnlockAutomationTrigger>(settings)?.PresetId);
        set { if (value is not null) { Automations!.SetLegacySingletonPreset(AutomationRuleKind.SessionUnlock, value.PresetId); Raise(nameof(SelectedSessionUnlockPreset)); } }
    }

    public PresetSelectionOption? SelectedResumePreset
    {
        get => FindPresetOption(AutomationSettings.FindAutomation<ResumeAutomationTrigger>(settings)?.PresetId);
        set { if (value is not null) { Automations!.SetLegacySingletonPreset(AutomationRuleKind.Resume, value.PresetId); Raise(nameof(SelectedResumePreset)); } }
    }

    public bool RestoreBrightnessAtStartup
    {
        get => settings.RestoreBrightnessAtStartup;
        set
        {
            settings.RestoreBrightnessAtStartup = value;
            Raise();
        }
    }

    public bool ShowDisplayScaleControl
    {
        get => settings.ShowDisplayScaleControl;
        set
        {
            // Unlike the plain pass-throughs, the Show*Control setters skip unchanged values and
            // call settingsChanged at once. The raise still schedules the debounced save through
            // the self handler.
            if (value == settings.ShowDisplayScaleControl)
            {
                return;
            }

            settings.ShowDisplayScaleControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowRefreshRateControl
    {
        get => settings.ShowRefreshRateControl;
        set
        {
            if (value == settings.ShowRefreshRateControl)
            {
                return;
            }

            settings.ShowRefreshRateControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowResolutionControl
    {
        get => settings.ShowResolutionControl;
        set
        {
            if (value == settings.ShowResolutionControl)
            {
                return;
            }

            settings.ShowResolutionControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowPowerControl
    {
        get => settings.ShowPowerControl;
        set
        {
            if (value == settings.ShowPowerControl)
            {
                return;
            }

            // Enabling needs confirmation and disabling does not. On refusal the setting stays
            // false, and Raise still runs so a bound toggle that already flipped reads the
            // unchanged value back.
            if (value && confirmEnablePowerControl() is false)
            {
                Raise();
                return;
            }

            settings.ShowPowerControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowSaturationControl
    {
        get => settings.ShowSaturationControl;
        set
        {
            if (value == settings.ShowSaturationControl)
            {
                return;
            }

            settings.ShowSaturationControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowSetPrimaryControl
    {
        get => settings.ShowSetPrimaryControl;
        set
        {
            if (value == settings.ShowSetPrimaryControl)
            {
                return;
            }

            settings.ShowSetPrimaryControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowWindowsThemeToggle
    {
        get => settings.ShowWindowsThemeToggle;
        set
        {
            if (value == settings.ShowWindowsThemeToggle)
            {
                return;
            }

            settings.ShowWindowsThemeToggle = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowHdrControl
    {
        get => settings.ShowHdrControl;
        set
        {
            if (value == settings.ShowHdrControl)
            {
                return;
            }

            settings.ShowHdrControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool ShowWindowsTopologyControl
    {
        get => settings.ShowWindowsTopologyControl;
        set
        {
            if (value == settings.ShowWindowsTopologyControl)
            {
                return;
            }

            settings.ShowWindowsTopologyControl = value;
            Raise();
            settingsChanged();
        }
    }

    public bool CheckForUpdatesAutomatically
    {
        get => settings.CheckForUpdatesAutomatically;
        set
        {
            settings.CheckForUpdatesAutomatically = value;
            Raise();
        }
    }

    public string UpdateCheckStatus
    {
        get => updateCheckStatus;
        private set => Set(ref updateCheckStatus, value, nameof(UpdateCheckStatus));
    }
    /// <summary>
    /// NoSaturationSupportVisible is true only when monitors exist and none of them reported
    /// saturation support in the last detection pass.
    /// </summary>
    public bool AnySaturationSupported => anySaturationSupported;
    public bool NoSaturationSupportVisible => HasMonitors && anySaturationSupported is false;

    public bool IdleDimmingEnabled
    {
        get => settings.IdleDimmingEnabled;
        set
        {
            settings.IdleDimmingEnabled = value;
            Raise();
        }
    }

    public bool IdleFullscreenIsActivity
    {
        get => settings.IdleFullscreenIsActivity;
        set
        {
            settings.IdleFullscreenIsActivity = value;
            Raise();
        }
    }

    public bool IdleMediaIsActivity
    {
        get => settings.IdleMediaIsActivity;
        set
        {
            settings.IdleMediaIsActivity = value;
            Raise();
        }
    }

    /// <summary>
    /// Not range-checked here, unlike GlobalScheduledBrightness and HotkeyBrightnessStep;
    /// IdleBrightness below is not checked either.
    /// </summary>
    public int IdleTimeoutMinutes
    {
        get => settings.IdleTimeoutMinutes;
        set
        {
            settings.IdleTimeoutMinutes = value;
            Raise();
        }
    }

    public uint IdleBrightness
    {
        get => settings.IdleBrightness;
        set
        {
            settings.IdleBrightness = value;
            Raise();
        }
    }

    public bool GlobalScheduleEnabled
    {
        get => settings.GlobalScheduleEnabled;
        set
        {
            settings.GlobalScheduleEnabled = value;
            Raise();
        }
    }

    public string GlobalScheduleStart
    {
        get => settings.GlobalScheduleStart;
        set
        {
            // Text is stored as typed even when it is not HH:mm. IsGlobalScheduleValid reports the
            // problem, and SaveAsync refuses to save while that property is false.
            // GlobalScheduleEnd below works the same way.
            settings.GlobalScheduleStart = value;
            Raise();
            Raise(nameof(IsGlobalScheduleValid));
        }
    }

    public string GlobalScheduleEnd
    {
        get => settings.GlobalScheduleEnd;
        set
        {
            settings.GlobalScheduleEnd = value;
            Raise();
            Raise(nameof(IsGlobalScheduleValid));
        }
    }

    public uint GlobalScheduledBrightness
    {
        get => settings.GlobalScheduledBrightness;
        set
        {
            // Capped at 100, so 150 is stored as 100; as a uint it cannot go below 0.
            settings.GlobalScheduledBrightness = Math.Min(value, 100);
            Raise();
        }
    }

    /// <summary>
    /// A disabled schedule is valid whatever its text. When enabled, both times must parse as HH:mm
    /// in 24-hour form: 07:30 and 23:59 pass, 24:00 fails.
    /// </summary>
    public bool IsGlobalScheduleValid =>
        GlobalScheduleEnabled is false
        || (TimeOnly.TryParseExact(GlobalScheduleStart, "HH:mm", out _)
            && TimeOnly.TryParseExact(GlobalScheduleEnd, "HH:mm", out _));

    public int HotkeyBrightnessStep
    {
        get => settings.HotkeyBrightnessStep;
        set
        {
            // Clamped to 1 to 50: 0 is stored as 1 and 80 as 50.
            settings.HotkeyBrightnessStep = Math.Clamp(value, 1, 50);
            Raise();
        }
    }

    public bool ShowOsd
    {
        get => settings.ShowOsd;
        set
        {
            settings.ShowOsd = value;
            Raise();
        }
    }

    public ThemeOption SelectedTheme
    {
        // The stored theme must be one of the three options for First to succeed;
        // RebuildThemeOptions replaces those instances after a language change, and the setter
        // ignores null.
        get => ThemeOptions.First(option => option.Value == settings.Theme);
        set
        {
            if (value is null)
            {
                return;
            }

            settings.Theme = value.Value;
            Raise();
        }
    }

    public LanguageOption SelectedLanguage
    {
        get => LanguageOptions.First(option => option.Value == settings.Language);
        set
        {
            // Returns early on null or on the current language, so the costly rebuild below runs
            // only on a real change.
            if (value is null || value.Value == settings.Language)
            {
                return;
            }

            settings.Language = value.Value;
            // The language is applied first so every list and label rebuilt below is translated
            // into the new language; settingsChanged then notifies the rest of the app right away.
            Localizer.ApplyLanguage(value.Value);
            RebuildThemeOptions();
            foreach (var monitor in Monitors)
            {
                monitor.RefreshLocalization();
            }
            foreach (var hotkey in Hotkeys)
            {
                hotkey.RefreshLocalization();
            }
            foreach (var preset in Presets)
            {
                preset.Hotkey.RefreshLocalization();
            }
            RebuildPresetOptions();
            Automations!.Rebuild(null);
            RebuildPresetCommands();
            CollectionViewSource.GetDefaultView(Diagnostics).Refresh();
            Status = HasMonitors ? Localizer.TranslateFormat("Monitors.Detected", Monitors.Count) : Localizer.Translate("Monitors.NoneFound");
            settingsChanged();
            Raise();
        }
    }

    public SettingsSection SelectedSection
    {
        get => selectedSection;
        set
        {
            if (Set(ref selectedSection, value, nameof(SelectedSection)) is false)
            {
                return;
            }

            // Automation rows refresh on their timer only while their section is visible.
            Automations?.SetRefreshEnabled(value == SettingsSection.Automations);
        }
    }

    public string Status
    {
        get => status;
        // Status is listed in UiOnlyPropertyNames, so status messages never schedule a save.
        private set => Set(ref status, value, nameof(Status));
    }

    public MonitorEditorViewModel? SelectedMonitor
    {
        get => selectedMonitor;
        set
        {
            if (Set(ref selectedMonitor, value, nameof(SelectedMonitor)) is false)
            {
                return;
            }

            // Raises the dependent flags and command states only when the selection really
            // changed.
            Raise(nameof(HasSelectedMonitor));
            Raise(nameof(NoMonitorSelected));
            Raise(nameof(ShowSelectMonitorHint));
            NotifyMonitorSelectionChanged();
        }
    }

    public bool HasSelectedMonitor => SelectedMonitor is not null;
    public bool NoMonitorSelected => SelectedMonitor is null;

    public PresetEditorViewModel? SelectedPreset
    {
        get => selectedPreset;
        set
        {
            if (Set(ref selectedPreset, value, nameof(SelectedPreset)) is false)
            {
                return;
            }

            Raise(nameof(HasSelectedPreset));
            Raise(nameof(NoPresetSelected));
            // Refreshes the preset commands and the shortcut and automation summaries that depend
            // on the selection.
            RebuildPresetCommands();
        }
    }

    public bool HasSelectedPreset => SelectedPreset is not null;
    public bool NoPresetSelected => SelectedPreset is null;

    public string SelectedPresetShortcutSummary
    {
        get
        {
            if (SelectedPreset is null)
            {
                return string.Empty;
            }

            var gesture = FindPresetHotkey(SelectedPreset.Model.Id);
            // A missing or blank gesture counts as no shortcut.
            return string.IsNullOrWhiteSpace(gesture)
                ? Localizer.Translate("Presets.ShortcutNone")
                : Localizer.TranslateFormat("Presets.ShortcutAssigned", HotkeyText.A(gesture));
        }
    }

    public bool HasSelectedPresetShortcut => SelectedPreset is not null && string.IsNullOrWhiteSpace(FindPresetHotkey(SelectedPreset.Model.Id)) is false;
    public string SelectedPresetShortcutActionLabel => Localizer.Translate(HasSelectedPresetShortcut ? "Presets.ViewShortcut" : "Presets.Assign");

    /// <summary>
    /// Rows in Automations whose automation points at the selected preset; empty before Automations
    /// exists or when nothing is selected. The query runs again on each read, so every count and
    /// name property below re-enumerates the rows.
    /// </summary>
    private IEnumerable<AutomationRowViewModel> SelectedPresetAutomationRows =>
        SelectedPreset is not null && Automations is not null
            ? Automations.Rows.Where(row => row.Automation?.PresetId == SelectedPreset.Model.Id)
            : Array.Empty<AutomationRowViewModel>();

    public int SelectedPresetAutomationCount => SelectedPresetAutomationRows.Count();
    public bool HasSelectedPresetAutomations => SelectedPresetAutomationCount > 0;

    public string SelectedPresetAutomationSummary
    {
        get
        {
            var count = SelectedPresetAutomationCount;
            // 0 and 1 get their own texts; 2 or more go through the format with the count, for
            // example 3 gives Presets.AutomationMany with 3.
            return count switch
            {
                0 => Localizer.Translate("Presets.AutomationNone"),
                1 => Localizer.Translate("Presets.AutomationOne"),
                _ => Localizer.TranslateFormat("Presets.AutomationMany", count)
            };
        }
    }

    public string SelectedPresetAutomationNames
    {
        // Subjects are de-duplicated ignoring case under the current culture, so Battery and
        // battery appear once, then joined with a separator from StringTable.
        get => string.Join(StringTable.aC(), SelectedPresetAutomationRows
            .Select(row => row.Subject)
            .Distinct(StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Stop followed by Start restarts the full 600 ms interval. Example: edits at 0, 300 and 500
    /// ms lead to a single save at about 1100 ms.
    /// </summary>
    private void ScheduleAutoSave()
    {
        if (suppressAutoSave)
        {
            return;
        }

        autoSaveScheduled?.Invoke();
        autoSaveTimer.Stop();
        autoSaveTimer.Start();
    }

    /// <summary>
    /// Cancels any pending tick and saves now. SaveAsync can still skip the write on invalid
    /// schedules, and exceptions reach the caller because nothing here catches them.
    /// </summary>
    internal Task FlushAndSaveAsync()
    {
        autoSaveTimer.Stop();
        return SaveAsync();
    }

    /// <summary>
    /// Every property change on the child, whatever its name, schedules a save; the dictionary
    /// entry is what UnsubscribeEditableChild later removes.
    /// </summary>
    private void SubscribeEditableChild(INotifyPropertyChanged child)
    {
        if (forwardedChildHandlers.ContainsKey(child)) return;
        PropertyChangedEventHandler handler = (_, _) => ScheduleAutoSave();
        forwardedChildHandlers.Add(child, handler);
        child.PropertyChanged += handler;
    }

    private void UnsubscribeEditableChild(INotifyPropertyChanged child)
    {
        if (!forwardedChildHandlers.Remove(child, out var handler)) return;
        child.PropertyChanged -= handler;
    }

    /// <summary>
    /// Returns at once for a monitor already tracked, so every dictionary holds one entry per
    /// editor. The input and feature sets are created before the CollectionChanged subscriptions,
    /// because the sync methods index monitorInputEditors[monitor] and
    /// monitorFeatureEditors[monitor] and need those entries to exist.
    /// </summary>
    private void AttachMonitor(MonitorEditorViewModel monitor)
    {
        if (!monitorEditors.Add(monitor)) return;
        SubscribeEditableChild(monitor);
        var inputs = new HashSet<InputEditorViewModel>();
        monitorInputEditors[monitor] = inputs;
        foreach (var input in monitor.Inputs) AttachMonitorInput(monitor, input);
        NotifyCollectionChangedEventHandler inputsChanged = (_, args) =>
        {
            SyncMonitorInputs(monitor, args);
            ScheduleAutoSave();
        };
        monitorInputsChanged[monitor] = inputsChanged;
        monitor.Inputs.CollectionChanged += inputsChanged;

        var features = new HashSet<FeatureToggleViewModel>();
        monitorFeatureEditors[monitor] = features;
        foreach (var feature in monitor.Features) AttachMonitorFeature(monitor, feature);
        NotifyCollectionChangedEventHandler featuresChanged = (_, args) =>
        {
            SyncMonitorFeatures(monitor, args);
            ScheduleAutoSave();
        };
        monitorFeaturesChanged[monitor] = featuresChanged;
        monitor.Features.CollectionChanged += featuresChanged;
    }

    /// <summary>
    /// Undoes each subscription made by AttachMonitor with the stored delegates; it does nothing
    /// for an editor that is not tracked.
    /// </summary>
    private void DetachMonitor(MonitorEditorViewModel monitor)
    {
        if (!monitorEditors.Remove(monitor)) return;
        if (monitorInputsChanged.Remove(monitor, out var inputsChanged)) monitor.Inputs.CollectionChanged -= inputsChanged;
        if (monitorFeaturesChanged.Remove(monitor, out var featuresChanged)) monitor.Features.CollectionChanged -= featuresChanged;
        if (monitorInputEditors.Remove(monitor, out var inputs)) foreach (var input in inputs) UnsubscribeEditableChild(input);
        if (monitorFeatureEditors.Remove(monitor, out var features)) foreach (var feature in features) UnsubscribeEditableChild(feature);
        UnsubscribeEditableChild(monitor);
    }

    private void AttachMonitorInput(MonitorEditorViewModel monitor, InputEditorViewModel input)
    {
        // HashSet.Add returns false for an input already tracked, which prevents a second
        // subscription.
        if (monitorInputEditors[monitor].Add(input)) SubscribeEditableChild(input);
    }

    private void AttachMonitorFeature(MonitorEditorViewModel monitor, FeatureToggleViewModel feature)
    {
        if (monitorFeatureEditors[monitor].Add(feature)) SubscribeEditableChild(feature);
    }

    /// <summary>
    /// Old items are handled before new ones, so a Replace that puts back the same editor ends up
    /// subscribed: it is removed, then added again. A Reset drops every tracked input and
    /// re-attaches whatever Inputs now holds, since a Reset carries no item lists.
    /// </summary>
    private void SyncMonitorInputs(MonitorEditorViewModel monitor, NotifyCollectionChangedEventArgs args)
    {
        if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && args.OldItems is not null)
        {
            foreach (InputEditorViewModel input in args.OldItems)
            {
                monitorInputEditors[monitor].Remove(input);
                UnsubscribeEditableChild(input);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && args.NewItems is not null)
        {
            foreach (InputEditorViewModel input in args.NewItems)
            {
                AttachMonitorInput(monitor, input);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Reset)
        {
            foreach (var input in monitorInputEditors[monitor].ToArray()) UnsubscribeEditableChild(input);
            monitorInputEditors[monitor].Clear();
            foreach (var input in monitor.Inputs) AttachMonitorInput(monitor, input);
        }
    }

    /// <summary>
    /// Same remove-then-add ordering and full re-attach on Reset as SyncMonitorInputs, applied to
    /// feature toggles.
    /// </summary>
    private void SyncMonitorFeatures(MonitorEditorViewModel monitor, NotifyCollectionChangedEventArgs args)
    {
        if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && args.OldItems is not null)
        {
            foreach (FeatureToggleViewModel feature in args.OldItems)
            {
                monitorFeatureEditors[monitor].Remove(feature);
                UnsubscribeEditableChild(feature);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && args.NewItems is not null)
        {
            foreach (FeatureToggleViewModel feature in args.NewItems)
            {
                AttachMonitorFeature(monitor, feature);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Reset)
        {
            foreach (var feature in monitorFeatureEditors[monitor].ToArray()) UnsubscribeEditableChild(feature);
            monitorFeatureEditors[monitor].Clear();
            foreach (var feature in monitor.Features) AttachMonitorFeature(monitor, feature);
        }
    }

    /// <summary>
    /// The preset's own PropertyChanged does not go through SubscribeEditableChild, because its
    /// handler also copies Name changes into the model. A blank name becomes the localized unnamed
    /// label, and any other name is trimmed, so '  Work ' is stored as 'Work'; the editor's own
    /// Name keeps the text as typed.
    /// </summary>
    private void AttachPreset(PresetEditorViewModel preset)
    {
        if (!presetEditors.Add(preset)) return;
        PropertyChangedEventHandler childrenChanged = (_, args) =>
        {
            if (args.PropertyName == nameof(PresetEditorViewModel.Name))
            {
                preset.Model.Name = string.IsNullOrWhiteSpace(preset.Name) ? Localizer.Translate("Presets.Unnamed") : preset.Name.Trim();
                RebuildPresetOptions();
                Automations?.Rebuild(null);
            }
            ScheduleAutoSave();
        };
        presetChildrenChanged[preset] = childrenChanged;
        preset.PropertyChanged += childrenChanged;

        // A change to the preset's hotkey editor refreshes the shortcut summary and command
        // states, then schedules a save.
        PropertyChangedEventHandler hotkeyChanged = (_, _) =>
        {
            RebuildPresetCommands();
            ScheduleAutoSave();
        };
        presetHotkeyChanged[preset] = hotkeyChanged;
        preset.Hotkey.PropertyChanged += hotkeyChanged;

        // Assignments are recorded under their preset for DetachPreset and attached globally
        // through AttachAssignment.
        var assignments = presetAssignments[preset] = new HashSet<PresetAssignmentViewModel>();
        foreach (var assignment in preset.Assignments)
        {
            assignments.Add(assignment);
            AttachAssignment(assignment);
        }

        NotifyCollectionChangedEventHandler assignmentsChanged = (_, args) =>
        {
            SyncPresetAssignments(preset, args);
            ScheduleAutoSave();
        };
        presetAssignmentsChanged[preset] = assignmentsChanged;
        preset.Assignments.CollectionChanged += assignmentsChanged;
    }

    /// <summary>
    /// Subscribes the assignment and each of its features, and hooks its Features collection. An
    /// assignment already attached returns at once.
    /// </summary>
    private void AttachAssignment(PresetAssignmentViewModel assignment)
    {
        if (!assignmentEditors.Add(assignment)) return;
        SubscribeEditableChild(assignment);

        var features = assignmentFeatures[assignment] = new HashSet<PresetFeatureViewModel>();
        foreach (var feature in assignment.Features) AttachAssignmentFeature(assignment, feature);
        NotifyCollectionChangedEventHandler featuresChanged = (_, args) =>
        {
            SyncAssignmentFeatures(assignment, args);
            ScheduleAutoSave();
        };
        assignmentFeaturesChanged[assignment] = featuresChanged;
        assignment.Features.CollectionChanged += featuresChanged;
    }

    /// <summary>
    /// Removes the preset's three delegates, then detaches every assignment recorded for it,
    /// together with their features.
    /// </summary>
    private void DetachPreset(PresetEditorViewModel preset)
    {
        if (!presetEditors.Remove(preset)) return;
        if (presetChildrenChanged.Remove(preset, out var changed)) preset.PropertyChanged -= changed;
        if (presetHotkeyChanged.Remove(preset, out var hotkeyChanged)) preset.Hotkey.PropertyChanged -= hotkeyChanged;
        if (presetAssignmentsChanged.Remove(preset, out var assignmentsChanged)) preset.Assignments.CollectionChanged -= assignmentsChanged;
        if (presetAssignments.Remove(preset, out var assignments)) foreach (var assignment in assignments) DetachAssignment(assignment);
    }

    private void DetachAssignment(PresetAssignmentViewModel assignment)
    {
        if (!assignmentEditors.Remove(assignment)) return;
        if (assignmentFeaturesChanged.Remove(assignment, out var featuresChanged))
        {
            assignment.Features.CollectionChanged -= featuresChanged;
        }
        if (assignmentFeatures.Remove(assignment, out var features)) foreach (var feature in features) UnsubscribeEditableChild(feature);
        UnsubscribeEditableChild(assignment);
    }

    private void AttachAssignmentFeature(PresetAssignmentViewModel assignment, PresetFeatureViewModel feature)
    {
        if (assignmentFeatures[assignment].Add(feature)) SubscribeEditableChild(feature);
    }

    /// <summary>
    /// On Reset, unlike the monitor version, only assignments no longer in the collection are
    /// detached. Current ones are then re-added, and the HashSet and AttachAssignment guards make
    /// that a no-op for those already attached.
    /// </summary>
    private void SyncPresetAssignments(PresetEditorViewModel preset, NotifyCollectionChangedEventArgs args)
    {
        if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && args.OldItems is not null)
        {
            foreach (PresetAssignmentViewModel assignment in args.OldItems)
            {
                presetAssignments[preset].Remove(assignment);
                DetachAssignment(assignment);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && args.NewItems is not null)
        {
            foreach (PresetAssignmentViewModel assignment in args.NewItems)
            {
                presetAssignments[preset].Add(assignment);
                AttachAssignment(assignment);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Reset)
        {
            foreach (var assignment in presetAssignments[preset].ToArray())
            {
                if (!preset.Assignments.Contains(assignment))
                {
                    presetAssignments[preset].Remove(assignment);
                    DetachAssignment(assignment);
                }
            }
            foreach (var assignment in preset.Assignments)
            {
                presetAssignments[preset].Add(assignment);
                AttachAssignment(assignment);
            }
        }
    }

    /// <summary>
    /// Follows SyncPresetAssignments: on Reset only features that left are unsubscribed, and
    /// AttachAssignmentFeature's guard skips those still tracked.
    /// </summary>
    private void SyncAssignmentFeatures(PresetAssignmentViewModel assignment, NotifyCollectionChangedEventArgs args)
    {
        if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace && args.OldItems is not null)
        {
            foreach (PresetFeatureViewModel feature in args.OldItems)
            {
                assignmentFeatures[assignment].Remove(feature);
                UnsubscribeEditableChild(feature);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace && args.NewItems is not null)
        {
            foreach (PresetFeatureViewModel feature in args.NewItems)
            {
                AttachAssignmentFeature(assignment, feature);
            }
        }

        if (args.Action is NotifyCollectionChangedAction.Reset)
        {
            foreach (var feature in assignmentFeatures[assignment].ToArray())
            {
                if (!assignment.Features.Contains(feature))
                {
                    assignmentFeatures[assignment].Remove(feature);
                    UnsubscribeEditableChild(feature);
                }
            }
            foreach (var feature in assignment.Features) AttachAssignmentFeature(assignment, feature);
        }
    }

    /// <summary>
    /// Clears and refills both option lists with freshly translated labels. It then raises the
    /// selection properties so bindings pick up the new instances matching the stored values, and
    /// rebuilds the prevent-sleep options, whose labels are translated too.
    /// </summary>
    private void RebuildThemeOptions()
    {
        ThemeOptions.Clear();
        ThemeOptions.Add(new ThemeOption(AppTheme.System, Localizer.Translate(StringTable.Gq())));
        ThemeOptions.Add(new ThemeOption(AppTheme.Light, Localizer.Translate(StringTable.Gr())));
        ThemeOptions.Add(new ThemeOption(AppTheme.Dark, Localizer.Translate(StringTable.Gs())));
        LanguageOptions.Clear();
        LanguageOptions.Add(new LanguageOption(AppLanguage.System, Localizer.Translate(StringTable.Gt())));
        LanguageOptions.Add(new LanguageOption(AppLanguage.English, Localizer.Translate(StringTable.Gu())));
        LanguageOptions.Add(new LanguageOption(AppLanguage.Spanish, Localizer.Translate(StringTable.Gv())));
        LanguageOptions.Add(new LanguageOption(AppLanguage.French, Localizer.Translate(StringTable.Gw())));
        LanguageOptions.Add(new LanguageOption(AppLanguage.German, Localizer.Translate(StringTable.Gx())));
        LanguageOptions.Add(new LanguageOption(AppLanguage.Portuguese, Localizer.Translate(StringTable.Gy())));
        Raise(StringTable.LoadString3751());
        Raise(nameof(SelectedTheme));
        Raise(StringTable.LoadString3752());
        Raise(nameof(SelectedLanguage));
        RebuildPreventSleepOptions();
    }

    private void RebuildPreventSleepOptions()
    {
        // Keeps the selected key across the rebuild. On the first call nothing is selected yet, so
        // the key comes from settings.
        var currentKey = selectedPreventSleepMode?.Key ?? CurrentPreventSleepKey();
        PreventSleepModeOptions.Clear();
        PreventSleepModeOptions.Add(new PreventSleepModeOption(OffModeKey, Localizer.Translate(StringTable.Cf()), null));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(IndefiniteModeKey, Localizer.Translate(StringTable.Cg()), null));
        // Only the 30 minute, 1 hour and 2 hour options carry a Duration. The others have null and
        // are told apart by key in ApplyPreventSleepMode.
        PreventSleepModeOptions.Add(new PreventSleepModeOption(ThirtyMinutesModeKey, Localizer.Translate(StringTable.Ch()), TimeSpan.FromMinutes(30)));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(OneHourModeKey, Localizer.Translate(StringTable.Ci()), TimeSpan.FromHours(1)));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(TwoHoursModeKey, Localizer.Translate(StringTable.Cj()), TimeSpan.FromHours(2)));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(UntilTimeModeKey, Localizer.Translate(StringTable.Ck()), null));
        PreventSleepModeOptions.Add(new PreventSleepModeOption(CustomDurationModeKey, Localizer.Translate(StringTable.Cl()), null));
        // Assigned to the field, not the property, so rebuilding labels writes nothing into
        // settings.
        selectedPreventSleepMode = PreventSleepModeOptions.First(option => option.Key == currentKey);
        Raise(StringTable.LoadString3758());
        Raise(nameof(SelectedPreventSleepMode));
        Raise(StringTable.LoadString3759());
        Raise(StringTable.ajn());
        Raise(nameof(PreventSleepRemaining));
    }

    /// <summary>
    /// Settings store only on/off and a deadline, so a deadline set through 30 minutes, 1 hour, 2
    /// hours or Custom maps back to the Until-time option.
    /// </summary>
    private string CurrentPreventSleepKey()
    {
        if (settings.PreventSystemSleep)
        {
            return settings.PreventSystemSleepUntilUtc is not null ? UntilTimeModeKey : IndefiniteModeKey;
        }

        return OffModeKey;
    }

    private void SyncPreventSleepEditor()
    {
        // Does nothing before the options exist, which is why the constructor builds them first.
        if (PreventSleepModeOptions.Count == 0)
        {
            return;
        }

        selectedPreventSleepMode = PreventSleepModeOptions.First(option => option.Key == CurrentPreventSleepKey());

        // The editor shows the stored deadline, or one hour from now when there is none. Example:
        // UTC 14:20 in a UTC+2 zone with no deadline gives 15:20 UTC, shown as 17:20.
        var editorTime = settings.PreventSystemSleepUntilUtc is { } expiresAt
            ? expiresAt
            : utcNow().AddHours(1);
        editorTime = TimeZoneInfo.ConvertTime(editorTime, timeZone);
        // Written to the field without a notification; callers such as RefreshPreventSleepState
        // raise it themselves.
        preventSleepUntilLocalTime = $"{editorTime:HH:mm}";
    }

    /// <summary>
    /// Translates the chosen option into the two settings fields. Off and Indefinite clear the
    /// deadline, Until-time resolves the typed wall-clock time, Custom uses the clamped minutes,
    /// and the fixed-duration options use their Duration. The notifications and the timer refresh
    /// run even when unparseable Until-time text left settings unchanged.
    /// </summary>
    private void ApplyPreventSleepMode(PreventSleepModeOption option)
    {
        var key = option.Key;
        if (key == OffModeKey)
        {
            settings.PreventSystemSleep = false;
            settings.PreventSystemSleepUntilUtc = null;
        }
        else if (key == IndefiniteModeKey)
        {
            settings.PreventSystemSleep = true;
            settings.PreventSystemSleepUntilUtc = null;
        }
        else if (key == UntilTimeModeKey)
        {
            if (TimeOnly.TryParseExact(PreventSleepUntilLocalTime, "HH:mm", out var localTime))
            {
                settings.PreventSystemSleep = true;
                settings.PreventSystemSleepUntilUtc = ResolveNextLocalTimeUtc(utcNow(), localTime, timeZone);
            }
        }
        else if (key == CustomDurationModeKey)
        {
            SetPreventSleepDuration(TimeSpan.FromMinutes(PreventSleepCustomMinutes));
        }
        else
        {
            SetPreventSleepDuration(option.Duration ?? TimeSpan.Zero);
        }

        Raise(nameof(PreventSystemSleep));
        Raise(StringTable.LoadString3759());
        Raise(StringTable.ajn());
        Raise(nameof(PreventSleepRemaining));
        RefreshPreventSleepTimer();
    }

    /// <summary>
    /// Example: with now at 10:00 UTC and 90 custom minutes the deadline is 11:30 UTC.
    /// ToUniversalTime keeps the stored offset at zero even if the injected clock returns another
    /// offset.
    /// </summary>
    private void SetPreventSleepDuration(TimeSpan duration)
    {
        settings.PreventSystemSleep = true;
        settings.PreventSystemSleepUntilUtc = utcNow().Add(duration).ToUniversalTime();
    }

    /// <summary>
    /// Finds the next occurrence of a wall-clock time in the zone, strictly after now. Example: at
    /// 22:00 local, 07:00 resolves to tomorrow and 23:00 to today; a time equal to now rolls to
    /// tomorrow.
    /// </summary>
    internal static DateTimeOffset ResolveNextLocalTimeUtc(DateTimeOffset utcNow, TimeOnly localTime, TimeZoneInfo timeZone)
    {
        var localNow = TimeZoneInfo.ConvertTime(utcNow, timeZone);
        // Kind is set to Unspecified because the DateTimeOffset constructor below rejects a
        // Local-kind value whose offset differs from the machine's own zone.
        var localCandidate = DateTime.SpecifyKind(localNow.Date + localTime.ToTimeSpan(), DateTimeKind.Unspecified);
        if (localCandidate <= localNow.DateTime)
        {
            localCandidate = localCandidate.AddDays(1);
        }

        // A time inside a spring-forward gap does not exist, so it is moved ahead a minute at a
        // time. Example: 02:30 on a day when clocks jump from 02:00 to 03:00 becomes 03:00.
        while (timeZone.IsInvalidTime(localCandidate))
        {
            localCandidate = localCandidate.AddMinutes(1);
        }

        return new DateTimeOffset(localCandidate, timeZone.GetUtcOffset(localCandidate)).ToUniversalTime();
    }

    /// <summary>
    /// The countdown runs only while prevention is on and has a deadline; indefinite and off have
    /// nothing to count down.
    /// </summary>
    private void RefreshPreventSleepTimer()
    {
        if (settings.PreventSystemSleep is false || settings.PreventSystemSleepUntilUtc is null)
        {
            preventSleepTimer.Stop();
            return;
        }

        preventSleepTimer.Start();
    }

    /// <summary>
    /// Re-reads the prevent-sleep fields from settings and raises every dependent property. Unlike
    /// the setters it writes nothing back, so it is safe to call after settings change elsewhere.
    /// </summary>
    internal void RefreshPreventSleepState()
    {
        SyncPreventSleepEditor();
        Raise(nameof(PreventSystemSleep));
        Raise(nameof(SelectedPreventSleepMode));
        Raise(nameof(PreventSleepUntilLocalTime));
        Raise(StringTable.LoadString3759());
        Raise(StringTable.ajn());
        Raise(nameof(PreventSleepRemaining));
        RefreshPreventSleepTimer();
    }

    /// <summary>
    /// Stops both timers, so a pending auto-save is cancelled instead of run; FlushAndSaveAsync is
    /// the way to write pending edits first. Detaching monitors and presets removes their nested
    /// handlers, and the final loop removes the remaining forwarded handlers, such as the hotkey
    /// editors', which no detach path covers.
    /// </summary>
    public void Dispose()
    {
        autoSaveTimer.Stop();
        preventSleepTimer.Stop();

        if (monitorsChangedHandler is not null) Monitors.CollectionChanged -= monitorsChangedHandler;
        if (presetsChangedHandler is not null) Presets.CollectionChanged -= presetsChangedHandler;
        if (selfPropertyChangedHandler is not null) PropertyChanged -= selfPropertyChangedHandler;

        foreach (var monitor in monitorEditors.ToArray()) DetachMonitor(monitor);
        foreach (var preset in presetEditors.ToArray()) DetachPreset(preset);
        foreach (var (child, handler) in forwardedChildHandlers.ToArray()) child.PropertyChanged -= handler;
        forwardedChildHandlers.Clear();

        Automations?.StopRefreshTimer();
    }

    /// <summary>
    /// The finally block turns auto-save back on even if applying throws. Collection handlers still
    /// run during the rebuild, so children are attached, but ScheduleAutoSave returns early.
    /// </summary>
    internal void ApplyDetectedMonitors(IEnumerable<MonitorItemViewModel> monitors, bool detectionCompleted = true)
    {
        suppressAutoSave = true;
        try
        {
            ApplyMonitorsCore(monitors, detectionCompleted);
        }
        finally
        {
            suppressAutoSave = false;
        }
    }

    /// <summary>
    /// Orders the detected monitors by stored DisplayOrder, then by their previous position, then
    /// by detection order. Example: A has DisplayOrder 1, B has none and was at index 0, C is new
    /// and EnsureMonitorProfile gives it max(1, -1) + 1 = 2. Grid orders 1, 0, 2 give B, A, C.
    /// </summary>
    private void ApplyMonitorsCore(IEnumerable<MonitorItemViewModel> monitors, bool detectionCompleted)
    {
        var previousEditors = Monitors.ToArray();
        // ToDictionary needs the previous editors to have distinct StableIds when case is ignored.
        var previousOrder = previousEditors
            .Select((editor, index) => (editor.Profile.StableId, index))
            .ToDictionary(entry => entry.StableId, entry => entry.index, StringComparer.OrdinalIgnoreCase);
        // The selection is remembered by StableId, so it can be restored after the editor list is
        // rebuilt.
        var previousStableId = SelectedMonitor?.Profile.StableId;
        var hadPreviousSelection = SelectedMonitor is not null;
        var observations = monitors.Select((monitor, observedIndex) =>
        {
            var profile = EnsureMonitorProfile(monitor, previousEditors);
            var gridOrder = profile.DisplayOrder ?? previousOrder.GetValueOrDefault(profile.StableId, int.MaxValue);
            return (monitor, profile, observedIndex, gridOrder);
        })
            .OrderBy(static item => item.gridOrder)
            .ThenBy(static item => item.observedIndex)
            .ToArray();
        var monitorItems = observations.Select(static item => item.monitor).ToArray();
        // Cleared before the empty check so that a completed detection with no monitors reads as
        // having none instead of still waiting.
        if (detectionCompleted)
        {
            isDetecting = false;
        }

        if (monitorItems.Length is 0)
        {
            anySaturationSupported = false;
            Raise(StringTable.LoadString3760());
            Raise(StringTable.LoadString3761());
            // An empty result while detection is still running leaves the existing editors and
            // selection in place; only a completed empty detection clears them and lists every
            // stored profile as disconnected.
            if (detectionCompleted)
            {
                SelectedMonitor = null;
                Monitors.Clear();
                UpdateDisconnectedMonitors(monitorItems);
            }
            RefreshPresetMonitors();
            Automations?.RebuildPreservingSelection();
            NotifyMonitorsChanged();
            NotifyMonitorSelectionChanged();
            return;
        }

        anySaturationSupported = monitorItems.Any(monitor => monitor.SupportsSaturation);
        Raise(StringTable.LoadString3760());
        Raise(StringTable.LoadString3761());
        var editors = new List<MonitorEditorViewModel>(monitorItems.Length);
        foreach (var observation in observations)
        {
            var profile = observation.profile;
            // An existing editor is reused when it holds the same profile or the same StableId
            // ignoring case, so the same instance stays in Monitors and stays attached;
            // OnLiveMonitorChanged hands it the new live item.
            var editor = previousEditors.FirstOrDefault(editor => ReferenceEquals(editor.Profile, profile) || string.Equals(editor.Profile.StableId, profile.StableId, StringComparison.OrdinalIgnoreCase));
            if (editor is null)
            {
                editor = new MonitorEditorViewModel(observation.monitor.Snapshot, profile, control, status => Status = status, observation.monitor, null);
            }
            else
            {
                editor.OnLiveMonitorChanged(observation.monitor);
            }
            editors.Add(editor);
        }

        // Applied with removes, inserts and moves rather than a clear and re-add, so reused
        // editors keep their position in the collection and their subscriptions.
        ApplyMonitorEditors(editors);
        // If the previously selected monitor is gone, the first monitor is selected; if nothing
        // was selected before, nothing is selected now.
        SelectedMonitor = hadPreviousSelection
            ? Monitors.FirstOrDefault(monitor => string.Equals(monitor.Profile.StableId, previousStableId, StringComparison.OrdinalIgnoreCase))
                ?? Monitors.FirstOrDefault()
            : null;

        // Presets are loaded the first time monitors arrive, since preset editors are built over
        // Monitors; later passes only refresh their monitor lists.
        if (Presets.Count == 0 && settings.Presets.Count > 0)
        {
            ApplyPresets(settings.Presets);
        }
        else
        {
            RefreshPresetMonitors();
        }

        Automations?.RebuildPreservingSelection();
        UpdateDisconnectedMonitors(monitorItems);
        NotifyMonitorsChanged();
        Status = Localizer.TranslateFormat("Monitors.Detected", Monitors.Count);
        NotifyMonitorSelectionChanged();
    }

    /// <summary>
    /// Looks for a stored profile by StableId, then for a previous editor's profile. Otherwise it
    /// creates a profile and appends it to settings.Monitors with DisplayOrder one past the largest
    /// stored value. Example: stored orders 0, 3 and none give 4; with no stored profiles the
    /// maximum defaults to -1 and the first one gets 0.
    /// </summary>
    private MonitorProfile EnsureMonitorProfile(MonitorItemViewModel monitor, IReadOnlyList<MonitorEditorViewModel> previousEditors)
    {
        var profile = settings.Monitors.FirstOrDefault(item =>
            string.Equals(item.StableId, monitor.Id, StringComparison.OrdinalIgnoreCase))
            ?? previousEditors.FirstOrDefault(editor => string.Equals(editor.Profile.StableId, monitor.Id, StringComparison.OrdinalIgnoreCase))?.Profile;
        if (profile is not null)
        {
            return profile;
        }

        profile = new MonitorProfile
        {
            StableId = monitor.Id,
            HardwareStableId = monitor.Id,
            Manufacturer = monitor.Snapshot.Identity.Manufacturer,
            ProductCode = monitor.Snapshot.Identity.ProductCode,
            SerialNumber = MonitorIdentityBuilder.HasReliableSerial(monitor.Snapshot.Identity.SerialNumber) ? monitor.Snapshot.Identity.SerialNumber : null,
            LastKnownDisplayPath = monitor.Snapshot.Identity.DisplayPath,
            LastKnownDeviceName = monitor.Snapshot.Identity.DeviceName,
            LastKnownFriendlyName = monitor.Snapshot.Identity.FriendlyName,
            LastKnownBrightness = monitor.Snapshot.Brightness,
            DisplayOrder = (settings.Monitors.Select(item => item.DisplayOrder ?? -1).DefaultIfEmpty(-1).Max()) + 1
        };
        settings.Monitors.Add(profile);
        return profile;
    }

    /// <summary>
    /// First pass removes editors missing from the new list, going backwards so indexes stay valid.
    /// Second pass inserts or moves each editor to its target index. Example: [A, B, C] to [C, A,
    /// D] removes B to give [A, C], moves C to 0 to give [C, A], then inserts D to give [C, A, D].
    /// </summary>
    private void ApplyMonitorEditors(IReadOnlyList<MonitorEditorViewModel> editors)
    {
        var retained = editors.ToHashSet();

        for (var index = Monitors.Count - 1; index >= 0; index--)
        {
            if (retained.Contains(Monitors[index]) is false)
            {
                Monitors.RemoveAt(index);
            }
        }

        for (var target = 0; target < editors.Count; target++)
        {
            var editor = editors[target];
            var current = Monitors.IndexOf(editor);
            if (current < 0)
            {
                Monitors.Insert(target, editor);
                continue;
            }

            if (current != target)
            {
                Monitors.Move(current, target);
            }
        }
    }

    private async Task RefreshDisplaysAsync()
    {
        if (refreshDisplays is null)
        {
            return;
        }

        // The flag is raised before the await so the waiting state shows while displays are
        // enumerated.
        isDetecting = true;
        NotifyMonitorsChanged();

        var result = await refreshDisplays();
        // When the callback has not already pushed results into this view model, the returned
        // monitors are applied here, and that call clears the flag. Otherwise only the flag is
        // cleared.
        if (result.SettingsAlreadyRefreshed is false)
        {
            ApplyDetectedMonitors(result.Monitors);
            return;
        }

        isDetecting = false;
        NotifyMonitorsChanged();
    }

    private void UpdateDisconnectedMonitors(IEnumerable<MonitorItemViewModel> monitors)
    {
        // Stored profiles whose StableId is missing from the given monitors, ignoring case, count
        // as disconnected.
        var stableIds = monitors.Select(static monitor => monitor.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        DisconnectedMonitorNames.Clear();
        foreach (var disconnected in settings.Monitors.Where(profile => stableIds.Contains(profile.StableId) is false))
        {
            // Name fallback: custom name, then friendly name, then product code, then
            // manufacturer, then StableId. Example: no custom or friendly name with product code
            // X1 shows X1.
            var name = disconnected.CustomName
                ?? disconnected.LastKnownFriendlyName
                ?? disconnected.ProductCode
                ?? disconnected.Manufacturer
                ?? disconnected.StableId;
            DisconnectedMonitorNames.Add(name);
        }

        Raise(nameof(HasDisconnectedMonitors));
    }

    /// <summary>
    /// Raises a fixed set of names after Monitors or isDetecting changes, along with
    /// ShowSelectMonitorHint.
    /// </summary>
    private void NotifyMonitorsChanged()
    {
        Raise(StringTable.LoadString3763());
        Raise(StringTable.aik());
        Raise(StringTable.LoadString3764());
        Raise(StringTable.LoadString3765());
        Raise(nameof(ShowSelectMonitorHint));
    }

    private void AddPreset()
    {
        // Order equal to the current count puts the new preset last; selecting it enables the
        // preset commands.
        var preset = new Preset { Name = Localizer.Translate(StringTable.ga()), Order = Presets.Count };
        var editor = CreatePresetEditor(preset);
        Presets.Add(editor);
        SelectedPreset = editor;
    }

    private void DuplicatePreset()
    {
        if (SelectedPreset is null)
        {
            return;
        }

        // SyncToModel runs first so the copy includes edits not yet saved. The copy is inserted
        // right after the original, and every Order is then renumbered to match the list.
        SelectedPreset.SyncToModel();
        var duplicate = CreatePresetEditor(SelectedPreset.Model.Clone(null));
        var index = Presets.IndexOf(SelectedPreset) + 1;
        Presets.Insert(index, duplicate);
        SelectedPreset = duplicate;
        ReorderPresetModels();
    }

    private void DeletePreset()
    {
        if (SelectedPreset is null)
        {
            return;
        }

        var automationCount = SelectedPresetAutomationCount;
        // References are counted before asking, so the confirmation message can state how many
        // automations and hotkeys point at the preset.
        var hotkeyCount = (settings.HotkeyBindings ?? new List<HotkeyBinding>()).Count(binding => binding?.Action is ApplyPresetHotkeyAction action && action.PresetId == SelectedPreset.Model.Id);
        var message = Localizer.TranslateFormat("Presets.DeleteConfirmMessage", SelectedPreset.Name);
        if (automationCount > 0 || hotkeyCount > 0)
        {
            message += StringTable.aID() + Localizer.TranslateFormat("Presets.DeleteConfirmImpactDetail", automationCount, hotkeyCount);
        }

        if (confirmDeletePreset(message) is false)
        {
            return;
        }

        var presetId = SelectedPreset.Model.Id;
        var index = Presets.IndexOf(SelectedPreset);
        // Removing the editor fires the presets handler: it detaches the editor, rebuilds the
        // pickers and schedules a save. That save runs later on the dispatcher, after the binding
        // and automation cleanup below.
        Presets.Remove(SelectedPreset);
        settings.HotkeyBindings ??= new List<HotkeyBinding>();
        settings.Automations ??= new List<Automation>();
        // Hotkey bindings applying this preset and display-set automations for it are removed;
        // other automation kinds are not removed here.
        settings.HotkeyBindings.RemoveAll(binding => binding?.Action is ApplyPresetHotkeyAction action && action.PresetId == presetId);
        settings.Automations.RemoveAll(automation => automation?.Trigger is DisplaySetAutomationTrigger && automation.PresetId == presetId);
        // Selection moves to the item now at the same index, or to the last one. Example: deleting
        // index 2 of 3 selects the new index 1.
        SelectedPreset = Presets.Count == 0 ? null : Presets[Math.Min(index, Presets.Count - 1)];
        ReorderPresetModels();
        Automations!.Rebuild(null);
    }

    private void ViewSelectedPresetShortcut() => SelectedSection = SettingsSection.Shortcuts;

    private void ViewSelectedPresetAutomations()
    {
        if (SelectedPreset is null)
        {
            return;
        }

        SelectedSection = SettingsSection.Automations;
        Automations!.SelectFirstReference(SelectedPreset.Model.Id);
    }

    /// <summary>
    /// Enabled only when Automations reports that a row references the selected preset.
    /// </summary>
    private bool CanViewSelectedPresetAutomations() => SelectedPreset is not null && Automations is not null && Automations.HasProjectedReference(SelectedPreset.Model.Id);

    /// <summary>
    /// A move past either end is ignored. The Move fires the presets handler, and the Order values
    /// are renumbered after it.
    /// </summary>
    private void MovePreset(int delta)
    {
        if (SelectedPreset is null)
        {
            return;
        }

        var oldIndex = Presets.IndexOf(SelectedPreset);
        var newIndex = oldIndex + delta;
        if (newIndex < 0 || newIndex >= Presets.Count)
        {
            return;
        }

        Presets.Move(oldIndex, newIndex);
        ReorderPresetModels();
        Automations?.Rebuild(null);
    }

    private void MoveMonitor(int delta)
    {
        if (SelectedMonitor is null)
        {
            return;
        }

        var index = Monitors.IndexOf(SelectedMonitor);
        var target = index + delta;
        if (target < 0 || target >= Monitors.Count)
        {
            return;
        }

        Monitors.Move(index, target);
        // Writes the new DisplayOrder values into the profiles, so the next detection pass keeps
        // this order.
        ReorderMonitorProfiles();
        NotifyMonitorSelectionChanged();
        Status = Localizer.Translate("Monitors.OrderUpdated");
    }

    private bool CanMoveMonitorUp() => SelectedMonitor is not null && Monitors.IndexOf(SelectedMonitor) > 0;

    private bool CanMoveMonitorDown() => SelectedMonitor is not null && Monitors.IndexOf(SelectedMonitor) < Monitors.Count - 1;

    /// <summary>
    /// Validates first: an invalid global schedule or any monitor with an invalid schedule aborts
    /// with a status message, and nothing is written.
    /// </summary>
    private async Task SaveAsync()
    {
        if (IsGlobalScheduleValid is false)
        {
            Status = Localizer.Translate("Schedule.InvalidTimesForSave");
            return;
        }

        var invalidMonitor = Monitors.FirstOrDefault(static monitor => monitor.IsScheduleValid is false);
        if (invalidMonitor is not null)
        {
            Status = Localizer.TranslateFormat("Schedule.InvalidMonitorTimeForSave", invalidMonitor.DisplayName);
            return;
        }

        // Syncing an editor can change its profile's StableId. Each old and new pair is collected
        // so presets can be remapped below and keep pointing at the same display.
        var stableIdChanges = new List<(string Previous, string Current)>();

        if (HasMonitors)
        {
            foreach (var editor in Monitors)
            {
                var previousStableId = editor.Profile.StableId;
                editor.SyncToProfile();
                if (string.Equals(previousStableId, editor.Profile.StableId, StringComparison.OrdinalIgnoreCase) is false)
                {
                    stableIdChanges.Add((previousStableId, editor.Profile.StableId));
                }
            }
            ReorderMonitorProfiles();
        }

        foreach (var preset in Presets)
        {
            preset.SyncToModel();
        }

        // The stored preset list is replaced by the editors' models in their current list order.
        settings.Presets = Presets.Select(preset => preset.Model).ToList();
        foreach (var (previous, current) in stableIdChanges)
        {
            foreach (var preset in settings.Presets)
            {
                preset.RemapDisplayId(previous, current);
            }
        }
        ReorderPresetModels();
        // ApplyStartup can correct StartWithWindows; its raise then schedules one more save
        // through the self handler.
        ApplyStartup(StartWithWindows);
        await store.SaveAsync(settings);
        settingsChanged();
        Status = Localizer.Translate("Settings.Saved");
    }

    /// <summary>
    /// An editor is reused only when it wraps the exact same Preset instance; any other preset gets
    /// a new editor. Presets are placed by Order, and the selection is restored by Id.
    /// </summary>
    private void ApplyPresets(IEnumerable<Preset> presets)
    {
        var selectedPresetId = SelectedPreset?.Model.Id;
        var previousEditors = Presets.ToArray();
        var editors = new List<PresetEditorViewModel>();
        foreach (var preset in presets.OrderBy(static preset => preset.Order))
        {
            var editor = previousEditors.FirstOrDefault(editor => editor.Model.Id == preset.Id && ReferenceEquals(editor.Model, preset));
            if (editor is null)
            {
                editor = CreatePresetEditor(preset);
            }
            else
            {
                editor.ApplyMonitors(Monitors, settings.Monitors);
            }
            editors.Add(editor);
        }

        ApplyPresetEditors(editors);
        SelectedPreset = selectedPresetId is null ? null : Presets.FirstOrDefault(preset => preset.Model.Id == selectedPresetId);
        RebuildPresetOptions();
    }

    private void RefreshPresetMonitors()
    {
        foreach (var preset in Presets)
        {
            preset.ApplyMonitors(Monitors, settings.Monitors);
        }
        RebuildPresetOptions();
    }

    /// <summary>
    /// Same remove-then-insert-or-move algorithm as ApplyMonitorEditors, applied to Presets.
    /// </summary>
    private void ApplyPresetEditors(IReadOnlyList<PresetEditorViewModel> editors)
    {
        var retained = editors.ToHashSet();

        for (var index = Presets.Count - 1; index >= 0; index--)
        {
            if (retained.Contains(Presets[index]) is false)
            {
                Presets.RemoveAt(index);
            }
        }

        for (var target = 0; target < editors.Count; target++)
        {
            var editor = editors[target];
            var current = Presets.IndexOf(editor);
            if (current < 0)
            {
                Presets.Insert(target, editor);
                continue;
            }

            if (current != target)
            {
                Presets.Move(current, target);
            }
        }
    }

    /// <summary>
    /// Falls back to index 0, the no-preset entry; a null id matches that entry directly, because
    /// it is built with a null PresetId.
    /// </summary>
    private PresetSelectionOption FindPresetOption(Guid? presetId)
        => AutomationPresetOptions.FirstOrDefault(option => option.PresetId == presetId) ?? AutomationPresetOptions[0];

    private string? FindHotkeyGesture<TAction>(Func<HotkeyBinding, bool>? predicate = null) where TAction : HotkeyAction
        => HotkeyBindingSettings.FindHotkeyBinding<TAction>(settings, predicate)?.Gesture;

    /// <summary>
    /// Removes every matching binding and then adds one, so each action and predicate pair ends
    /// with at most one binding; a blank gesture just clears. Null entries in the list fail the
    /// type test and stay in place.
    /// </summary>
    private void SetSingleHotkey<TAction>(string? gesture, Func<TAction> createAction, Func<HotkeyBinding, bool>? predicate = null, Func<DisplayTarget>? createTarget = null) where TAction : HotkeyAction
    {
        settings.HotkeyBindings ??= new List<HotkeyBinding>();
        settings.HotkeyBindings.RemoveAll(binding => binding?.Action is TAction && (predicate is null || predicate(binding)));
        if (string.IsNullOrWhiteSpace(gesture))
        {
            return;
        }

        settings.HotkeyBindings.Add(new HotkeyBinding
        {
            Gesture = gesture,
            Action = createAction(),
            Target = createTarget?.Invoke()
        });
    }

    /// <summary>
    /// A preset's shortcut is an ApplyPresetHotkeyAction binding that carries the preset's id.
    /// </summary>
    private string? FindPresetHotkey(Guid presetId)
        => FindHotkeyGesture<ApplyPresetHotkeyAction>(binding => ((ApplyPresetHotkeyAction)binding.Action).PresetId == presetId);

    private void SetPresetHotkey(Guid presetId, string? gesture)
        => SetSingleHotkey(
            gesture,
            () => new ApplyPresetHotkeyAction { PresetId = presetId },
            binding => ((ApplyPresetHotkeyAction)binding.Action).PresetId == presetId,
            null);

    /// <summary>
    /// When several display-set automations exist for the preset, the last one's signature is
    /// returned.
    /// </summary>
    private string? FindAutomationTriggerSignature(Guid presetId)
    {
        var trigger = (settings.Automations ?? new List<Automation>())
            .LastOrDefault(automation => automation?.Trigger is DisplaySetAutomationTrigger && automation.PresetId == presetId)?.Trigger as DisplaySetAutomationTrigger;
        return trigger?.Signature;
    }

    /// <summary>
    /// Replaces every display-set automation for the preset with at most one; a blank signature
    /// only removes them.
    /// </summary>
    private void SetAutomationTriggerSignature(Guid presetId, string? signature)
    {
        settings.Automations ??= new List<Automation>();
        settings.Automations.RemoveAll(automation => automation?.Trigger is DisplaySetAutomationTrigger && automation.PresetId == presetId);
        if (string.IsNullOrWhiteSpace(signature))
        {
            return;
        }

        settings.Automations.Add(new Automation
        {
            Trigger = new DisplaySetAutomationTrigger { Signature = signature },
            PresetId = presetId
        });
    }

    /// <summary>
    /// Entries follow Model.Order, after the no-preset entry, which keeps index 0; the legacy
    /// picker properties are then raised so they re-resolve against the new instances.
    /// </summary>
    private void RebuildPresetOptions()
    {
        AutomationPresetOptions.Clear();
        AutomationPresetOptions.Add(new PresetSelectionOption(null, Localizer.Translate("NoPreset")));
        foreach (var preset in Presets.OrderBy(preset => preset.Model.Order))
        {
            AutomationPresetOptions.Add(new PresetSelectionOption(preset.Model.Id, preset.Name));
        }

        Raise(StringTable.LoadString3766());
        Raise(nameof(SelectedBatteryPreset));
        Raise(nameof(SelectedAcPowerPreset));
        Raise(nameof(SelectedLowBatteryPreset));
        Raise(nameof(SelectedSessionLockPreset));
        Raise(nameof(SelectedSessionUnlockPreset));
        Raise(nameof(SelectedResumePreset));
    }

    /// <summary>
    /// The editor gets the hotkey and signature accessors, so it reads and writes
    /// settings.HotkeyBindings and settings.Automations directly.
    /// </summary>
    private PresetEditorViewModel CreatePresetEditor(Preset preset) => new(
        preset,
        Monitors,
        settings.Monitors,
        FindPresetHotkey,
        SetPresetHotkey,
        FindAutomationTriggerSignature,
        SetAutomationTriggerSignature,
        null);

    /// <summary>
    /// Makes Order equal to the list index, 0 through n - 1.
    /// </summary>
    private void ReorderPresetModels()
    {
        for (var index = 0; index < Presets.Count; index++)
        {
            Presets[index].Model.Order = index;
        }
    }

    /// <summary>
    /// Keeps profiles that no editor shows, such as disconnected ones, in their relative slots, and
    /// fills the other slots in the editors' order. Example: stored [A, X, B], with X not shown and
    /// editors showing [B, A], gives slots [empty, X, empty] and then [B, X, A], numbered 0, 1, 2.
    /// </summary>
    private void ReorderMonitorProfiles()
    {
        var ordered = settings.Monitors.Select((profile, index) => (profile, index))
            .OrderBy(static entry => entry.profile.DisplayOrder ?? int.MaxValue)
            .ThenBy(static entry => entry.index)
            .Select(static entry => entry.profile)
            .ToList();
        var orderedProfiles = new HashSet<MonitorProfile>(ordered);
        var editorProfiles = Monitors.Select(static editor => editor.Profile).ToArray();
        var editorProfileSet = new HashSet<MonitorProfile>(editorProfiles);
        List<MonitorProfile?> slots = ordered.Select(profile => editorProfileSet.Contains(profile) ? null : profile).ToList();
        // Editor profiles missing from settings.Monitors get extra empty slots at the end, so they
        // are appended and saved. Each editor needs its own profile instance so the empty slots
        // match the queue length.
        var unlistedCount = editorProfiles.Count(profile => orderedProfiles.Contains(profile) is false);
        slots.AddRange(Enumerable.Repeat<MonitorProfile?>(null, unlistedCount));
        var editorQueue = new Queue<MonitorProfile>(editorProfiles);
        var result = slots.Select(profile => profile ?? editorQueue.Dequeue()).ToList();
        for (var index = 0; index < result.Count; index++)
        {
            result[index].DisplayOrder = index;
        }
        settings.Monitors = result;
    }

    private void RebuildPresetCommands()
    {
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
        Raise(nameof(SelectedPresetAutomationSummary));
        Raise(nameof(SelectedPresetAutomationNames));
        Raise(nameof(HasSelectedPresetAutomations));
    }

    /// <summary>
    /// Automations calls this back. It re-raises the legacy pickers and the selected preset's
    /// automation summaries, then schedules a save.
    /// </summary>
    private void OnSaved()
    {
        Raise(nameof(SelectedBatteryPreset));
        Raise(nameof(SelectedAcPowerPreset));
        Raise(nameof(SelectedLowBatteryThreshold));
        Raise(nameof(SelectedLowBatteryPreset));
        Raise(nameof(SelectedSessionLockPreset));
        Raise(nameof(SelectedSessionUnlockPreset));
        Raise(nameof(SelectedResumePreset));
        Raise(nameof(SelectedPresetAutomationCount));
        Raise(nameof(SelectedPresetAutomationSummary));
        Raise(nameof(SelectedPresetAutomationNames));
        Raise(nameof(HasSelectedPresetAutomations));
        ViewSelectedPresetAutomationsCommand?.RaiseCanExecuteChanged();
        ScheduleAutoSave();
    }

    private void NotifyMonitorSelectionChanged()
    {
        MoveMonitorUpCommand?.RaiseCanExecuteChanged();
        MoveMonitorDownCommand?.RaiseCanExecuteChanged();
        IdentifyDisplaysCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Asks the startup service for a state, then reads back what it reports, and settings follow
    /// the reported state. When the two match, only a stale stored value is corrected; when they
    /// differ, the mismatch is logged before the stored value is overwritten.
    /// </summary>
    private void ApplyStartup(bool enabled)
    {
        startup.SetEnabled(enabled);
        var actual = startup.IsEnabled;
        if (actual == enabled)
        {
            if (actual != settings.StartWithWindows)
            {
                settings.StartWithWindows = actual;
                Raise(nameof(StartWithWindows));
            }
            return;
        }

        log.Information(
            StringTable.LoadString3774(),
            $"{StringTable.LoadString3775()}{(enabled ? StringTable.LoadString3777() : StringTable.LoadString3776())}{StringTable.LoadString3778()}{(actual ? StringTable.LoadString3780() : StringTable.LoadString3779())}{StringTable.L()}");
        settings.StartWithWindows = actual;
        Raise(nameof(StartWithWindows));
    }

    /// <summary>
    /// Reapplies language and theme, then rebuilds the monitor editors from the snapshots of the
    /// monitors currently shown, since an import does not re-detect. Profiles are matched by
    /// StableId, or a fresh profile is created; the new editors get no live monitor item.
    /// </summary>
    private void ReloadSettings()
    {
        Localizer.ApplyLanguage(settings.Language);
        RebuildThemeOptions();
        foreach (var hotkey in Hotkeys)
        {
            hotkey.RefreshLocalization();
        }

        var displays = Monitors.Select(static monitor => monitor.Snapshot).ToArray();
        ApplyStartup(settings.StartWithWindows);
        // Clearing and re-adding go through the monitors handler, so editors are detached and
        // reattached and, with auto-save not suppressed here, a save is scheduled.
        Monitors.Clear();
        foreach (var display in displays)
        {
            var profile = settings.Monitors.FirstOrDefault(item => string.Equals(item.StableId, display.Identity.StableId, StringComparison.OrdinalIgnoreCase))
                ?? new MonitorProfile { StableId = display.Identity.StableId };
            Monitors.Add(new MonitorEditorViewModel(display, profile, control, status => Status = status, null, null));
        }
        SelectedMonitor = null;
        ApplyPresets(settings.Presets);
        SyncPreventSleepEditor();
        RaiseAllSettings();
        CollectionViewSource.GetDefaultView(Diagnostics).Refresh();
    }

    /// <summary>
    /// Raises every settings-backed property so bindings re-read after an import or reset; names
    /// outside UiOnlyPropertyNames also schedule a save through the self handler.
    /// </summary>
    private void RaiseAllSettings()
    {
        Raise(nameof(CommandDelayMilliseconds));
        Raise(nameof(CommandTimeoutMilliseconds));
        Raise(nameof(StartWithWindows));
        Raise(nameof(StartMinimized));
        Raise(nameof(PreventSystemSleep));
        Raise(nameof(SelectedPreventSleepMode));
        Raise(nameof(PreventSleepUntilLocalTime));
        Raise(StringTable.LoadString3759());
        Raise(StringTable.ajn());
        Raise(nameof(PreventSleepRemaining));
        Raise(nameof(SelectedBatteryPreset));
        Raise(nameof(SelectedAcPowerPreset));
        Raise(nameof(SelectedLowBatteryThreshold));
        Raise(nameof(SelectedLowBatteryPreset));
        Raise(nameof(SelectedSessionLockPreset));
        Raise(nameof(SelectedSessionUnlockPreset));
        Raise(nameof(SelectedResumePreset));
        Raise(nameof(RestoreBrightnessAtStartup));
        Raise(nameof(ShowDisplayScaleControl));
        Raise(nameof(ShowRefreshRateControl));
        Raise(nameof(ShowResolutionControl));
        Raise(nameof(ShowPowerControl));
        Raise(nameof(ShowSaturationControl));
        Raise(nameof(ShowSetPrimaryControl));
        Raise(nameof(ShowWindowsThemeToggle));
        Raise(nameof(ShowHdrControl));
        Raise(nameof(ShowWindowsTopologyControl));
        Raise(nameof(CheckForUpdatesAutomatically));
        Raise(nameof(IdleDimmingEnabled));
        Raise(nameof(IdleFullscreenIsActivity));
        Raise(nameof(IdleMediaIsActivity));
        Raise(nameof(IdleTimeoutMinutes));
        Raise(nameof(IdleBrightness));
        Raise(nameof(GlobalScheduleEnabled));
        Raise(nameof(GlobalScheduleStart));
        Raise(nameof(GlobalScheduleEnd));
        Raise(nameof(GlobalScheduledBrightness));
        Raise(nameof(HotkeyBrightnessStep));
        Raise(nameof(ShowOsd));
        Raise(nameof(SelectedTheme));
        Raise(nameof(SelectedLanguage));
    }

    private async Task CheckForUpdatesAsync()
    {
        if (checkForUpdates is null)
        {
            return;
        }

        UpdateCheckStatus = Localizer.Translate("Updates.Checking");
        var update = await checkForUpdates();
        // A null result means no update is available; otherwise the version of the returned update
        // is shown.
        UpdateCheckStatus = update is null
            ? Localizer.Translate("Updates.NoneAvailable")
            : Localizer.TranslateFormat("Updates.Available", update.Version);
    }

    internal async Task ResetSettingsAsync()
    {
        // Declining only sets a status message; nothing is changed.
        if (confirmReset() is false)
        {
            Status = Localizer.Translate(StringTable.JN());
            return;
        }

        var displays = Monitors.Select(static monitor => monitor.Snapshot).ToArray();
        startup.SetEnabled(false);
        // The shared settings object is reset in place, so AutomationsViewModel, which was given
        // the same object, sees the defaults. The store is cleared afterwards, and the editors are
        // rebuilt from the current snapshots with fresh, empty profiles.
        ResetToDefaults(settings);
        await store.ClearAsync();
        Presets.Clear();
        SelectedPreset = null;
        Monitors.Clear();
        foreach (var display in displays)
        {
            Monitors.Add(new MonitorEditorViewModel(
                display,
                new MonitorProfile { StableId = display.Identity.StableId },
                control,
                status => Status = status,
                null,
                null));
        }
        SelectedMonitor = null;
        SyncPreventSleepEditor();
        RaiseAllSettings();
        settingsChanged();
        Status = Localizer.Translate("Settings.ResetDone");
    }

    /// <summary>
    /// Copies chosen defaults from a new AppSettings onto the existing object rather than replacing
    /// it, so references held elsewhere stay valid. Language, StartMinimized, the global schedule
    /// fields, HotkeyBrightnessStep, ShowOsd and CheckForUpdatesAutomatically are not touched and
    /// keep their values. Version is set to the literal 19.
    /// </summary>
    internal static void ResetToDefaults(AppSettings settings)
    {
        var defaults = new AppSettings();
        settings.Version = 19;
        settings.StartWithWindows = defaults.StartWithWindows;
        settings.PreventSystemSleep = defaults.PreventSystemSleep;
        settings.PreventSystemSleepUntilUtc = defaults.PreventSystemSleepUntilUtc;
        settings.LegacyBatteryPresetId = null;
        settings.LegacyAcPowerPresetId = null;
        settings.LegacyLowBatteryThresholdPercent = null;
        settings.LegacyLowBatteryPresetId = null;
        settings.LegacySessionLockPresetId = null;
        settings.LegacySessionUnlockPresetId = null;
        settings.LegacyResumePresetId = null;
        settings.Automations = new List<Automation>();
        settings.LegacyBrightnessUpHotkey = null;
        settings.LegacyBrightnessDownHotkey = null;
        settings.LegacyToggleWindowHotkey = null;
        settings.HotkeyBindings = new List<HotkeyBinding>();
        settings.Theme = defaults.Theme;
        settings.RestoreBrightnessAtStartup = defaults.RestoreBrightnessAtStartup;
        settings.ShowDisplayScaleControl = defaults.ShowDisplayScaleControl;
        settings.ShowRefreshRateControl = defaults.ShowRefreshRateControl;
        settings.ShowResolutionControl = defaults.ShowResolutionControl;
        settings.ShowPowerControl = defaults.ShowPowerControl;
        settings.ShowSaturationControl = defaults.ShowSaturationControl;
        settings.ShowSetPrimaryControl = defaults.ShowSetPrimaryControl;
        settings.ShowWindowsThemeToggle = defaults.ShowWindowsThemeToggle;
        settings.ShowHdrControl = defaults.ShowHdrControl;
        settings.ShowWindowsTopologyControl = defaults.ShowWindowsTopologyControl;
        settings.IdleDimmingEnabled = defaults.IdleDimmingEnabled;
        settings.IdleFullscreenIsActivity = defaults.IdleFullscreenIsActivity;
        settings.IdleMediaIsActivity = defaults.IdleMediaIsActivity;
        settings.IdleTimeoutMinutes = defaults.IdleTimeoutMinutes;
        settings.IdleBrightness = defaults.IdleBrightness;
        settings.CommandDelayMilliseconds = defaults.CommandDelayMilliseconds;
        settings.CommandTimeoutMilliseconds = defaults.CommandTimeoutMilliseconds;
        // Monitors and Presets are cleared in place, while Automations and HotkeyBindings get new
        // empty lists.
        settings.Monitors.Clear();
        settings.Presets.Clear();
    }
}
