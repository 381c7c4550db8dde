/*
 * Holds the state and bindable surface of the main window's view model, and applies the
 * brightness-sync slider through these properties. Service dependencies and optional callbacks are
 * readonly fields; other fields track refresh, focus, chill, update and preset state that the
 * class's methods share. Most bindable properties are computed on every read, from settings, the
 * monitor collection or the update phase. Setters call Set, which returns whether the value
 * changed, and only then raise the notifications for dependent properties. When sync is ready and
 * enabled, slider changes go to latestBrightnessQueue as rounded whole values.
 */
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.App.SystemServices;
using PrideRen.Core;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using global::App.Desktop;
using global::App.Settings;
using UiStrings = global::Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Platform services for discovering, controlling and configuring displays; they are readonly,
    /// so they stay fixed for the lifetime of the view model.
    /// </summary>
    private readonly IMonitorDiscoveryService monitorDiscoveryService;
    private readonly IMonitorControlService monitorControlService;
    private readonly IPrimaryDisplayService primaryDisplayService;
    private readonly IDisplayScaleService displayScaleService;
    private readonly IDisplayRefreshRateService displayRefreshRateService;
    private readonly IDisplayResolutionService displayResolutionService;
    private readonly IHdrService hdrService;
    private readonly IGpuColorProvider gpuColorProvider;
    private readonly ISoftwareGammaProvider softwareGammaProvider;
    private readonly ILocalLog localLog;
    /// <summary>
    /// Optional callbacks that may be null; the code here invokes onSyncModeChanged with ?.Invoke,
    /// so a missing listener is skipped.
    /// </summary>
    private readonly Func<IReadOnlyList<MonitorSnapshot>, Task>? onSnapshotsUpdated;
    private readonly Func<Task>? onSyncModeChanged;
    private readonly PresetService presetService;
    private readonly PresetKeyResolver presetKeyResolver;
    private readonly PresetTopologyResolver presetTopologyResolver;
    private readonly WindowPlacementService windowPlacementService;
    private readonly IWindowsDisplayTopologyService windowsTopologyService;
    private readonly IWriteJournal? writeJournal;
    private readonly ChillBrightnessControlService? chillBrightnessService;
    private StateLayerCoordinator stateLayerCoordinator;

    /// <summary>
    /// Monitor-key collections use StringComparer.Ordinal, so keys match by exact characters,
    /// case-sensitive and independent of culture.
    /// </summary>
    private readonly Dictionary<string, ActiveLayer> monitorStateByKey = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, string> monitorKeysById = new();
    private readonly HashSet<string> pendingKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Receives the rounded slider value from the SynchronizedBrightness setter, which is the only
    /// place in this code that enqueues into it.
    /// </summary>
    private readonly LatestValueQueue<uint> latestBrightnessQueue;
    /// <summary>
    /// A SemaphoreSlim with count 1 admits one holder at a time and can be awaited, unlike the
    /// plain lock objects below, which cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private readonly object refreshLock = new();
    private readonly object topologyLock = new();
    private readonly CancellationTokenSource cancellationSource = new();
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any work has been scheduled
    /// returns at once.
    /// </summary>
    private Task runningTask = Task.CompletedTask;
    private TaskCompletionSource completionSource;
    private int pendingRefreshCount;
    private int retryAttempt;
    private bool isRefreshQueued;
    private long lastRefreshTicks;
    private HashSet<string> selectedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> hiddenKeys = new(StringComparer.Ordinal);
    private readonly SerialTaskQueue debounceGate;
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
    private readonly Func<TimeSpan, CancellationToken, Task> retryDelayAsync;
    private readonly TimeSpan refreshInterval;
    /// <summary>
    /// Non-empty from the start, so HasStatus is true before the first detection updates the
    /// status.
    /// </summary>
    private string statusText = "正在偵測螢幕…";
    private bool statusIsError;
    private Action? onOpenAutomationSettings;
    private Action? onShowDiagnosticLog;
    private Func<(string Token, Func<Task> Retry)?>? activeApplicationLayerProvider;
    private Action? onWithdrawApplicationLayer;
    private Func<string?>? cursorMonitorIdProvider;
    private int overlayRevision;
    private string? lastPresetKey;
    private DateTimeOffset lastRefreshedAt;
    private bool isBusy;
    /// <summary>
    /// Starts true so that HasNoDetectedMonitors reports false until IsDetecting is cleared, even
    /// though Monitors is empty at first.
    /// </summary>
    private bool isDetecting = true;
    private bool isBrightnessSyncEnabled;
    private bool syncReady;
    private bool hasLoaded;
    private bool applyingSyncBrightness;
    private bool chillActive;
    private bool chillTogglePending;
    private bool isTopologyDirty;
    private uint lastBrightnessValue = 50;
    private uint? pendingBrightnessValue;
    private bool isRefreshing;
    private bool isFocusActive;
    private bool isFocusWriting;
    private bool isFocusForced;
    private string? focusedMonitorId;
    private string? focusedMonitorName;
    private string? focusCandidateId;
    private DateTimeOffset? focusCandidateSince;
    private DispatcherTimer? refreshTimer;
    private readonly Dictionary<string, uint> brightnessByMonitor = new(StringComparer.Ordinal);
    private bool isApplyingWindowsTopology;
    private bool isPresetApplying;
    private double synchronizedBrightnessValue;
    private readonly Dictionary<string, uint> targetBrightnessByMonitor = new(StringComparer.Ordinal);
    /// <summary>
    /// Baseline subtracted from the rounded slider value in SynchronizedBrightnessCaption to show
    /// the relative offset; CaptureRelativeBrightnessBase refreshes it.
    /// </summary>
    private int relativeBaseBrightness;
    private UpdateInfo? availableUpdate;
    private string lastUpdateVersion = string.Empty;
    private readonly DistributionChannel distributionChannel;
    private RunOnceGate? updateCheckService;
    private UpdateInstallService? updateInstallService;
    private UpdatePhase? updatePhase;
    private string? updateErrorMessage;
    private readonly Action onUpdateChanged;
    /// <summary>
    /// Private delegate fields that back the explicit event accessors below, so the class can
    /// invoke them directly; += and -= on a null delegate are valid in C#.
    /// </summary>
    private EventHandler? monitorsRefreshedHandler;
    private Action<MonitorRefreshCompletion>? liveRefreshCompletedHandler;
    private Func<PresetAppliedNotification, Task>? presetAppliedHandler;
    private Action<PresetOsdNotice>? presetOsdHandler;
    private Action<ChillOsdNotice>? chillOsdHandler;
    private Action<FocusOsdNotice>? focusOsdHandler;
    private readonly AppSettings appSettings;
    private readonly bool isSimulationMode;
    private readonly ObservableCollection<MonitorItemViewModel> monitorItems = new();
    private readonly ObservableCollection<InactiveWindowsDisplayViewModel> inactiveWindowsDisplayItems = new();
    private readonly ObservableCollection<Preset> presetItems = new();
    private readonly ObservableCollection<ActiveLayerPill> activeLayerItems = new();
    private readonly AsyncRelayCommand refreshRelayCommand;
    private readonly RelayCommand settingsRelayCommand;
    private readonly RelayCommand openPresetsSettingsRelayCommand;
    private readonly RelayCommand openDiagnosticLogRelayCommand;
    private readonly RelayCommand dismissStatusRelayCommand;
    private readonly RelayCommand toggleBrightnessSyncRelayCommand;
    private readonly AsyncRelayCommand dismissUpdateRelayCommand;
    private readonly AsyncRelayCommand updateActionRelayCommand;
    private readonly AsyncRelayCommand toggleChillRelayCommand;
    private AsyncRelayCommand? autoInstallRelayCommand;

    public event EventHandler? MonitorsRefreshed
    {
        add => monitorsRefreshedHandler += value;
        remove => monitorsRefreshedHandler -= value;
    }

    public event Action<MonitorRefreshCompletion>? LiveRefreshCompleted
    {
        add => liveRefreshCompletedHandler += value;
        remove => liveRefreshCompletedHandler -= value;
    }

    /// <summary>
    /// A multicast Func returns only the last handler's Task when invoked directly, so awaiting
    /// every subscriber requires walking the invocation list.
    /// </summary>
    public event Func<PresetAppliedNotification, Task>? PresetApplied
    {
        add => presetAppliedHandler += value;
        remove => presetAppliedHandler -= value;
    }

    public event Action<PresetOsdNotice>? PresetOsdRequested
    {
        add => presetOsdHandler += value;
        remove => presetOsdHandler -= value;
    }

    public event Action<ChillOsdNotice>? ChillOsdRequested
    {
        add => chillOsdHandler += value;
        remove => chillOsdHandler -= value;
    }

    public event Action<FocusOsdNotice>? FocusOsdRequested
    {
        add => focusOsdHandler += value;
        remove => focusOsdHandler -= value;
    }

    /// <summary>
    /// Each Show* flag reads Settings on every access and caches nothing, so a change shows in the
    /// view once its property-changed notification is raised.
    /// </summary>
    public AppSettings Settings => appSettings;

    public bool ShowDisplayScaleControl => Settings.ShowDisplayScaleControl;

    public bool ShowRefreshRateControl => Settings.ShowRefreshRateControl;

    public bool ShowResolutionControl => Settings.ShowResolutionControl;

    public bool ShowPowerControl => Settings.ShowPowerControl;

    public bool ShowSaturationControl => Settings.ShowSaturationControl;

    public bool ShowGammaControl => Settings.ShowGammaControl;

    public bool ShowSetPrimaryControl => Settings.ShowSetPrimaryControl;

    public bool ShowHdrControl => Settings.ShowHdrControl;

    public bool ShowWindowsTopologyControl => Settings.ShowWindowsTopologyControl;

    public bool IsSimulation => isSimulationMode;

    public ObservableCollection<MonitorItemViewModel> Monitors => monitorItems;

    public ObservableCollection<InactiveWindowsDisplayViewModel> InactiveWindowsDisplays => inactiveWindowsDisplayItems;

    public bool HasInactiveWindowsDisplays => InactiveWindowsDisplays.Count > 0;

    public bool IsApplyingWindowsTopology
    {
        get => isApplyingWindowsTopology;
        private set => Set(ref isApplyingWindowsTopology, value, nameof(IsApplyingWindowsTopology));
    }

    public ObservableCollection<Preset> Presets => presetItems;

    public ObservableCollection<ActiveLayerPill> ActiveLayerPills => activeLayerItems;

    public bool HasActiveLayers => ActiveLayerPills.Count > 0;

    /// <summary>
    /// Builds a new filtered array on each read; HasHomePresets and HasNoHomePresets each filter
    /// Presets again.
    /// </summary>
    public IReadOnlyList<Preset> HomePresets => Presets.Where(preset => !preset.IsHiddenOnHome).ToArray();

    public bool HasHomePresets => HomePresets.Count > 0;

    public bool HasNoHomePresets => HomePresets.Count == 0;

    public AsyncRelayCommand RefreshCommand => refreshRelayCommand;

    public RelayCommand SettingsCommand => settingsRelayCommand;

    public RelayCommand OpenPresetsSettingsCommand => openPresetsSettingsRelayCommand;

    public RelayCommand OpenDiagnosticLogCommand => openDiagnosticLogRelayCommand;

    public RelayCommand DismissStatusCommand => dismissStatusRelayCommand;

    public RelayCommand ToggleBrightnessSyncCommand => toggleBrightnessSyncRelayCommand;

    public AsyncRelayCommand DismissUpdateCommand => dismissUpdateRelayCommand;

    public AsyncRelayCommand UpdateActionCommand => updateActionRelayCommand;

    public bool HasUpdateAvailable => availableUpdate != null;

    /// <summary>
    /// Returns an empty string when no update is known, so the label renders blank rather than as a
    /// format with a missing version.
    /// </summary>
    public string UpdateAvailableLabel => availableUpdate != null
        ? Localizer.Get(UiStrings.UpdateAvailableFormat(), availableUpdate.Version)
        : string.Empty;

    /// <summary>
    /// Every condition must hold: a known update, a channel that allows installer self-update, an
    /// install service that can verify the release manifest (a null service counts as false through
    /// ?? false), and all four download fields non-null. If any one is missing, UpdateActionLabel
    /// offers to open the release page instead.
    /// </summary>
    private bool CanAutoInstallUpdate =>
        availableUpdate != null
        && DistributionChannelPolicy.AllowsInstallerSelfUpdate(distributionChannel)
        && (updateInstallService?.CanVerifyReleaseManifest ?? false)
        && availableUpdate.InstallerDownloadUrl != null
        && availableUpdate.InstallerFileName != null
        && availableUpdate.ChecksumDownloadUrl != null
        && availableUpdate.ChecksumSignatureDownloadUrl != null;

    /// <summary>
    /// True only in the three in-progress phases; a null phase and Failed both give false.
    /// </summary>
    public bool IsUpdateInstalling =>
        updatePhase is UpdatePhase.Downloading or UpdatePhase.Verifying or UpdatePhase.Installing;

    public bool HasUpdateError => updatePhase == UpdatePhase.Failed;

    public string? UpdateErrorMessage => updateErrorMessage;

    /// <summary>
    /// In-progress phases show their own label and Failed offers a retry; a null phase, or any
    /// other phase, falls through to install or open-page, depending on CanAutoInstallUpdate.
    /// </summary>
    public string UpdateActionLabel => updatePhase switch
    {
        UpdatePhase.Downloading => Localizer.Get(UiStrings.UpdateDownloadingLabel()),
        UpdatePhase.Verifying => Localizer.Get(UiStrings.UpdateVerifyingLabel()),
        UpdatePhase.Installing => Localizer.Get(UiStrings.UpdateInstallingLabel()),
        UpdatePhase.Failed => Localizer.Get(UiStrings.UpdateRetryLabel()),
        _ => CanAutoInstallUpdate
            ? Localizer.Get(UiStrings.UpdateInstallLabel())
            : Localizer.Get(UiStrings.UpdateOpenPageLabel()),
    };

    public string Status
    {
        get => statusText;
        private set
        {
            // HasStatus depends on Status, so it is raised only when the text actually changed.
            if (!Set(ref statusText, value, nameof(Status)))
            {
                return;
            }

            Raise(nameof(HasStatus));
        }
    }

    /// <summary>
    /// Whitespace-only text counts as no status.
    /// </summary>
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public bool IsStatusError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value, nameof(IsStatusError));
    }

    public string MonitorCountLabel => Localizer.Get(UiStrings.MonitorCountFormat(), Monitors.Count);

    /// <summary>
    /// Four monitors give a 2×2 grid; any other count is clamped to 1–3 columns, so 0 gives 1, 2
    /// gives 2, and 5 or more give 3.
    /// </summary>
    public int MonitorColumns => Monitors.Count == 4 ? 2 : Math.Clamp(Monitors.Count, 1, 3);

    public bool IsBusy
    {
        get => isBusy;
        private set => Set(ref isBusy, value, nameof(IsBusy));
    }

    public bool IsDetecting
    {
        get => isDetecting;
        private set
        {
            // HasNoDetectedMonitors is derived from IsDetecting, so it is re-raised whenever this
            // flag changes.
            if (Set(ref isDetecting, value, nameof(IsDetecting)))
            {
                Raise(nameof(HasNoDetectedMonitors));
            }
        }
    }

    public bool HasNoDetectedMonitors => !IsDetecting && Monitors.Count == 0;

    /// <summary>
    /// Needs chill mode off and at least two monitors that support brightness; a single capable
    /// monitor gives false.
    /// </summary>
    public bool CanSynchronizeBrightness =>
        !IsChillActive && Monitors.Count(monitor => monitor.SupportsBrightness) > 1;

    /// <summary>
    /// Stays visible while chill is active even if the setting hides it, so an active chill state
    /// can still be switched off.
    /// </summary>
    public bool ShowChillControl => Settings.ShowChillControl || chillActive;

    public bool IsChillActive => chillActive;

    public string ChillLockedLabel => Localizer.Get(UiStrings.ChillLockedFormat(), Settings.ChillBrightnessPercent);

    /// <summary>
    /// False when no chill service exists or while a toggle is still in progress, which prevents
    /// overlapping toggles.
    /// </summary>
    public bool CanToggleChill => chillBrightnessService != null && !chillTogglePending;

    public string ChillButtonLabel => Localizer.Get(IsChillActive ? UiStrings.ChillDisableLabel() : UiStrings.ChillEnableLabel());

    public AsyncRelayCommand ToggleChillCommand => toggleChillRelayCommand;

    public bool IsBrightnessSyncEnabled
    {
        get => isBrightnessSyncEnabled;
        private set => Set(ref isBrightnessSyncEnabled, value, nameof(IsBrightnessSyncEnabled));
    }

    public bool IsApplyingSynchronizedBrightness
    {
        get => applyingSyncBrightness;
        private set
        {
            if (!Set(ref applyingSyncBrightness, value, nameof(IsApplyingSynchronizedBrightness)))
            {
                return;
            }

            // The caption appends an applying label while this flag is set, so it is re-raised on
            // each change.
            Raise(nameof(SynchronizedBrightnessCaption));
        }
    }

    public string SynchronizedBrightnessCaption
    {
        get
        {
            // Formats the slider value with the resource number format and a percent suffix, then
            // adds a relative offset if one applies.
            string caption = SynchronizedBrightness.ToString(UiStrings.BrightnessNumberFormat()) + UiStrings.PercentSuffix();
            if (IsRelativeBrightnessSync)
            {
                // Example: a slider at 62.4 with a base of 50 rounds to 62, so the offset is 12
                // and the positive prefix is used; an offset of 0 adds no suffix.
                int offset = (int)Math.Round(SynchronizedBrightness) - relativeBaseBrightness;
                if (offset != 0)
                {
                    caption += offset > 0
                        ? UiStrings.PositiveOffsetPrefix() + offset + UiStrings.OffsetSuffix()
                        : UiStrings.NegativeOffsetPrefix() + offset + UiStrings.OffsetSuffix();
                }
            }

            if (!IsApplyingSynchronizedBrightness)
            {
                return caption;
            }

            return caption + UiStrings.CaptionSeparator() + Localizer.Get(UiStrings.ApplyingLabel());
        }
    }

    public bool IsRelativeBrightnessSync
    {
        get => Settings.RelativeBrightnessSync;
        set
        {
            // An unchanged value returns early, so the base is not recaptured, no notifications
            // are raised and the callback does not run.
            if (Settings.RelativeBrightnessSync == value)
            {
                return;
            }

            Settings.RelativeBrightnessSync = value;
            // The base is recaptured only while sync is on, so offsets count from the current
            // slider position in the new mode.
            if (IsBrightnessSyncEnabled)
            {
                CaptureRelativeBrightnessBase();
            }

            Raise(nameof(IsRelativeBrightnessSync));
            Raise(nameof(SyncModeLabel));
            Raise(nameof(SyncModeToolTip));
            Raise(nameof(SynchronizedBrightnessCaption));
            // The returned Task is not awaited, so the setter returns before the callback
            // completes.
            onSyncModeChanged?.Invoke();
        }
    }

    public string SyncModeLabel => Localizer.Get(IsRelativeBrightnessSync ? UiStrings.SyncModeRelativeLabel() : UiStrings.SyncModeAbsoluteLabel());

    public string SyncModeToolTip => Localizer.Get(IsRelativeBrightnessSync ? UiStrings.SyncModeRelativeToolTip() : UiStrings.SyncModeAbsoluteToolTip());

    public double SynchronizedBrightness
    {
        get => synchronizedBrightnessValue;
        set
        {
            // Chill mode or a not-ready sync returns before Set, so the value is not even stored.
            // An unchanged value also stops here. With sync off, the value is stored and notified
            // but not applied to any monitor.
            if (IsChillActive
                || !syncReady
                || !Set(ref synchronizedBrightnessValue, value, nameof(SynchronizedBrightness))
                || !IsBrightnessSyncEnabled)
            {
                return;
            }

            IsApplyingSynchronizedBrightness = true;
            // Raised explicitly because the relative offset in the caption tracks the value; the
            // IsApplyingSynchronizedBrightness setter raises it only when that flag flips.
            Raise(nameof(SynchronizedBrightnessCaption));
            // Math.Round defaults to rounding halves to even, so 62.5 becomes 62 and 63.5 becomes
            // 64 before the uint cast.
            latestBrightnessQueue.Enqueue((uint)Math.Round(value));
        }
    }
}
