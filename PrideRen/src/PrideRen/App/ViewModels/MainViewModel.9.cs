/*
 * Holds the main window's state: the monitor list, synchronized brightness, the update offer and
 * status text. The constructor fills unset optional services with default implementations and
 * builds a PresetService from the same services. It also connects a queue that carries brightness
 * writes and creates commands whose can-execute checks read busy, update and theme state. Update
 * handling is a small state machine: SetAvailableUpdate resets it, RunUpdateActionAsync moves
 * updatePhase from Downloading to the installer's reported phases, and any caught failure leaves
 * it at Failed with the error text. Setters raise notifications for the labels that depend on
 * them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using Adapters;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.App.SystemServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    private readonly IMonitorDiscoveryService discoveryService;
    private readonly IMonitorControlService monitorControl;
    private readonly IPrimaryDisplayService primaryDisplayService;
    private readonly IDisplayScaleService displayScaleService;
    private readonly IDisplayRefreshRateService refreshRateService;
    private readonly IDisplayResolutionService resolutionService;
    private readonly PresetService presetService;
    private readonly PresetKeyResolver presetKeyResolver = new();
    private readonly PresetTopologyResolver presetTopologyResolver = new PresetTopologyResolver();
    private readonly IWindowsDisplayTopologyService windowsTopologyService;
    private readonly IWriteJournal? writeJournal;
    /// <summary>
    /// Receives the rounded slider value from the SynchronizedBrightness setter and hands it to
    /// SetBrightnessAsync; its Failed event is logged and its BecameIdle event clears
    /// lastActivityTicks.
    /// </summary>
    private readonly LatestValueQueue<uint> brightnessQueue;
    /// <summary>
    /// Created with an initial and maximum count of one, so at most one caller can hold it at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    /// <summary>
    /// Set to zero by an atomic Interlocked.Exchange whenever the brightness queue reports it has
    /// become idle.
    /// </summary>
    private long lastActivityTicks;
    /// <summary>
    /// Both key sets compare case-insensitively, so keys that differ only in letter case count as
    /// the same device.
    /// </summary>
    private HashSet<string> monitorKeySet = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> inactiveDeviceKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly IHdrService hdrService;
    private readonly IGpuColorProvider gpuColorProvider;
    private readonly AsyncOperationQueue changeTracker = new();
    /// <summary>
    /// Both delay functions default to Task.Delay, and the convergence timeout defaults to 20
    /// seconds.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> stateLayerDelayFunc;
    private readonly Func<TimeSpan, CancellationToken, Task> topologyDelayFunc;
    private readonly TimeSpan topologyConvergenceTimeout;
    private int pendingOperationCount;
    private readonly IWindowsThemeService? windowsThemeService;
    private readonly ILocalLog localLog;
    private string? cachedLabel;
    private string statusText = string.Empty;
    private readonly Func<IReadOnlyList<MonitorSnapshot>, Task>? persistSnapshotsCallback;
    private readonly Func<Task>? persistSettingsCallback;
    /// <summary>
    /// Starting value shown by SynchronizedBrightness before any monitor value is assigned.
    /// </summary>
    private double averageBrightness = 50;
    private DateTimeOffset cachedSnapshotTime;
    private bool busyState;
    private bool detecting;
    private bool brightnessSyncEnabled;
    /// <summary>
    /// While false, the SynchronizedBrightness setter ignores every write, so no value is stored or
    /// queued.
    /// </summary>
    private bool brightnessArmed;
    private bool brightnessSequenceActive;
    private bool applyingBrightness;
    private bool applyingTopology;
    private bool topologyRefreshPending;
    private UpdateInfo? availableUpdate;
    private string? lastTopologySignature;
    private bool windowsThemeLight;
    private readonly DistributionChannel distributionChannel;
    private UpdateInstallService? updateInstaller;
    private UpdatePhase? updatePhase;
    private string? updateErrorText;
    private readonly Action? quitForUpdateAction;
    private EventHandler? layoutChanged;
    private Action<MonitorRefreshCompletion>? liveRefreshCompletedHandler;
    private Func<PresetAppliedNotification, Task>? presetAppliedCallback;
    private readonly AppSettings appSettings;
    private readonly bool simulationMode;
    private readonly ObservableCollection<MonitorItemViewModel> monitorItems = new();
    private readonly ObservableCollection<InactiveWindowsDisplayViewModel> inactiveDisplayItems = new();
    private readonly ObservableCollection<Preset> presetItems = new();
    private readonly AsyncRelayCommand refreshRelayCommand;
    private readonly RelayCommand settingsRelayCommand;
    private readonly RelayCommand toggleBrightnessSyncRelayCommand;
    private readonly RelayCommand openUpdateRelayCommand;
    private readonly AsyncRelayCommand dismissUpdateRelayCommand;
    private readonly AsyncRelayCommand updateActionRelayCommand;
    private readonly AsyncRelayCommand toggleWindowsThemeRelayCommand;

    /// <summary>
    /// These event accessors only add and remove handlers on private delegate fields, so code
    /// raising the events invokes those fields directly.
    /// </summary>
    public event EventHandler? MonitorsRefreshed
    {
        add => layoutChanged += value;
        remove => layoutChanged -= value;
    }

    public event Action<MonitorRefreshCompletion>? LiveRefreshCompleted
    {
        add => liveRefreshCompletedHandler += value;
        remove => liveRefreshCompletedHandler -= value;
    }

    public event Func<PresetAppliedNotification, Task>? PresetApplied
    {
        add => presetAppliedCallback += value;
        remove => presetAppliedCallback -= value;
    }

    /// <summary>
    /// Only the discovery, control, primary display, scale, GPU color, settings, log, simulation
    /// and settings-action arguments are required; every other dependency falls back to a default
    /// built here or stays null.
    /// </summary>
    public MainViewModel(
        IMonitorDiscoveryService discovery,
        IMonitorControlService control,
        IPrimaryDisplayService primaryDisplay,
        IDisplayScaleService displayScale,
        IGpuColorProvider gpuColor,
        AppSettings settings,
        ILocalLog log,
        bool simulation,
        Action openSettings,
        Func<IReadOnlyList<MonitorSnapshot>, Task>? persistSnapshots = null,
        Func<Task>? persistSettings = null,
        IDisplayRefreshRateService? refreshRate = null,
        IWindowsThemeService? windowsTheme = null,
        IHdrService? hdr = null,
        IDisplayResolutionService? resolution = null,
        DistributionChannel distributionChannel = default,
        UpdateInstallService? updateInstallService = null,
        Action? quitForUpdate = null,
        IWriteJournal? writeJournal = null,
        Func<TimeSpan, CancellationToken, Task>? stateLayerDelayAsync = null,
        IWindowsDisplayTopologyService? windowsTopology = null,
        Func<TimeSpan, CancellationToken, Task>? topologyDelayAsync = null,
        TimeSpan? topologyConvergenceTimeout = null)
    {
        this.distributionChannel = distributionChannel;
        // With no installer passed in, only the Msi channel gets one. A null installer makes
        // CanAutoInstallUpdate false, so the update action falls back to opening the update page.
        updateInstaller = updateInstallService
            ?? (distributionChannel == DistributionChannel.Msi ? new UpdateInstallService() : null);
        quitForUpdateAction = quitForUpdate;

        discoveryService = discovery;
        monitorControl = control;
        primaryDisplayService = primaryDisplay;
        displayScaleService = displayScale;
        refreshRateService = refreshRate ?? new DefaultRefreshRateService();
        resolutionService = resolution ?? new DefaultResolutionService();
        hdrService = hdr ?? new DefaultHdrService();
        gpuColorProvider = gpuColor;
        windowsThemeService = windowsTheme;
        // Without a theme service the view starts in the light theme.
        windowsThemeLight = windowsTheme?.IsLightTheme() ?? true;
        appSettings = settings;
        localLog = log;
        simulationMode = simulation;
        persistSnapshotsCallback = persistSnapshots;
        persistSettingsCallback = persistSettings;
        this.writeJournal = writeJournal;
        windowsTopologyService = windowsTopology ?? new WindowsDisplayTopologyService();
        // The static lambdas capture nothing, so the defaults allocate no per-instance closure.
        stateLayerDelayFunc = stateLayerDelayAsync ?? (static (delay, cancellationToken) => Task.Delay(delay, cancellationToken));
        topologyDelayFunc = topologyDelayAsync ?? (static (delay, cancellationToken) => Task.Delay(delay, cancellationToken));
        this.topologyConvergenceTimeout = topologyConvergenceTimeout ?? TimeSpan.FromSeconds(20);
        presetService = new PresetService(control, discovery, primaryDisplay, displayScale, refreshRateService, resolutionService, hdrService, gpuColorProvider);
        brightnessQueue = new LatestValueQueue<uint>(SetBrightnessAsync);
        brightnessQueue.Failed += OnBrightnessFailed;
        brightnessQueue.BecameIdle += OnBrightnessQueueIdle;
        refreshRelayCommand = new AsyncRelayCommand(() => RefreshAsync());
        settingsRelayCommand = new RelayCommand(openSettings);
        // Brightness sync can be toggled only when not busy and when more than one monitor
        // supports brightness.
        toggleBrightnessSyncRelayCommand = new RelayCommand(
            ToggleBrightnessSync,
            () => !IsBusy && CanSynchronizeBrightness);
        openUpdateRelayCommand = new RelayCommand(
            OpenUpdatePage,
            () => availableUpdate is not null && !IsUpdateInstalling);
        dismissUpdateRelayCommand = new AsyncRelayCommand(DismissUpdateAsync, () => availableUpdate is not null);
        updateActionRelayCommand = new AsyncRelayCommand(
            RunUpdateActionAsync,
            () => availableUpdate is not null && !IsUpdateInstalling);
        toggleWindowsThemeRelayCommand = new AsyncRelayCommand(
            ToggleWindowsThemeAsync,
            () => !IsBusy && windowsThemeService is not null);
        // Presets are ordered by SortOrder, with null treated as 0. OrderBy is stable, so equal
        // keys keep their settings order: orders null, 2, 0 give the null preset, then the 0
        // preset, then the 2 preset.
        foreach (Preset preset in settings.Presets.OrderBy(preset => preset.SortOrder ?? 0))
        {
            Presets.Add(preset);
        }
    }

    private void OnBrightnessFailed(Exception exception)
        => localLog.Error("brightness queue", "Synchronized brightness adjustment failed", exception);

    /// <summary>
    /// Clearing the timestamp uses an atomic exchange rather than a plain write.
    /// </summary>
    private void OnBrightnessQueueIdle()
        => Interlocked.Exchange(ref lastActivityTicks, 0);

    public AppSettings Settings => appSettings;
    public bool ShowDisplayScaleControl => Settings.ShowDisplayScaleControl;
    public bool ShowRefreshRateControl => Settings.ShowRefreshRateControl;
    public bool ShowResolutionControl => Settings.ShowResolutionControl;
    public bool ShowPowerControl => Settings.ShowPowerControl;
    public bool ShowSaturationControl => Settings.ShowSaturationControl;
    public bool ShowSetPrimaryControl => Settings.ShowSetPrimaryControl;
    public bool ShowWindowsThemeToggle => Settings.ShowWindowsThemeToggle;
    public bool ShowHdrControl => Settings.ShowHdrControl;
    public bool ShowWindowsTopologyControl => Settings.ShowWindowsTopologyControl;
    public bool IsSimulation => simulationMode;

    public ObservableCollection<MonitorItemViewModel> Monitors => monitorItems;
    public ObservableCollection<InactiveWindowsDisplayViewModel> InactiveWindowsDisplays => inactiveDisplayItems;
    /// <summary>
    /// Computed from the collection each time it is read; nothing here raises a change notification
    /// for it.
    /// </summary>
    public bool HasInactiveWindowsDisplays => InactiveWindowsDisplays.Count > 0;
    public bool IsApplyingWindowsTopology
    {
        get => applyingTopology;
        private set => Set(ref applyingTopology, value);
    }
    public ObservableCollection<Preset> Presets => presetItems;
    public AsyncRelayCommand RefreshCommand => refreshRelayCommand;
    public RelayCommand SettingsCommand => settingsRelayCommand;
    public RelayCommand ToggleBrightnessSyncCommand => toggleBrightnessSyncRelayCommand;
    public RelayCommand OpenUpdateCommand => openUpdateRelayCommand;
    public AsyncRelayCommand DismissUpdateCommand => dismissUpdateRelayCommand;
    public AsyncRelayCommand UpdateActionCommand => updateActionRelayCommand;
    public AsyncRelayCommand ToggleWindowsThemeCommand => toggleWindowsThemeRelayCommand;

    /// <summary>True when Windows uses the light app theme.</summary>
    public bool IsWindowsThemeLight
    {
        get => windowsThemeLight;
        private set => Set(ref windowsThemeLight, value);
    }

    public bool HasUpdateAvailable => availableUpdate is not null;

    public string UpdateAvailableLabel
        => availableUpdate is not null
            ? Localizer.TranslateFormat(StringTable.ha(), availableUpdate.Version)
            : string.Empty;

    /// <summary>
    /// Automatic install needs the Msi channel, an installer that can verify the release manifest,
    /// and all four download details. If any one is missing, the action opens the page instead.
    /// </summary>
    private bool CanAutoInstallUpdate
        => availableUpdate is not null
            && distributionChannel == DistributionChannel.Msi
            && (updateInstaller?.CanVerifyReleaseManifest ?? false)
            && availableUpdate.InstallerDownloadUrl is not null
            && availableUpdate.InstallerFileName is not null
            && availableUpdate.ChecksumDownloadUrl is not null
            && availableUpdate.ChecksumSignatureDownloadUrl is not null;

    /// <summary>
    /// During these three phases the open and update-action commands are disabled.
    /// </summary>
    public bool IsUpdateInstalling
        => updatePhase is UpdatePhase.Downloading or UpdatePhase.Verifying or UpdatePhase.Installing;

    public bool HasUpdateError => updatePhase == UpdatePhase.Failed;

    public string? UpdateErrorMessage => updateErrorText;

    /// <summary>
    /// Each phase has its own label. With no phase, the label depends on CanAutoInstallUpdate,
    /// choosing between an install caption and a fallback caption.
    /// </summary>
    public string UpdateActionLabel => updatePhase switch
    {
        UpdatePhase.Downloading => Localizer.Translate(StringTable.he()),
        UpdatePhase.Verifying => Localizer.Translate(StringTable.hf()),
        UpdatePhase.Installing => Localizer.Translate(StringTable.hg()),
        UpdatePhase.Failed => Localizer.Translate(StringTable.hh()),
        _ => CanAutoInstallUpdate
            ? Localizer.Translate(StringTable.hd())
            : Localizer.Translate(StringTable.hb()),
    };

    public void SetAvailableUpdate(UpdateInfo? update)
    {
        // An offer whose version matches the skipped version, ignoring case, is dropped as if no
        // update were available.
        if (update is not null
            && string.Equals(update.Version, Settings.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
        {
            update = null;
        }

        availableUpdate = update;
        // Every new offer, including null, clears any earlier phase and error, so a failed install
        // never carries over to the next offer.
        updatePhase = null;
        updateErrorText = null;
        Raise(nameof(HasUpdateAvailable));
        Raise(nameof(UpdateAvailableLabel));
        Raise(nameof(IsUpdateInstalling));
        Raise(nameof(HasUpdateError));
        Raise(nameof(UpdateErrorMessage));
        Raise(nameof(UpdateActionLabel));
        // The commands read availableUpdate in their can-execute checks, so they must be
        // re-evaluated after it changes.
        OpenUpdateCommand.RaiseCanExecuteChanged();
        DismissUpdateCommand.RaiseCanExecuteChanged();
        UpdateActionCommand.RaiseCanExecuteChanged();
    }

    private void OpenUpdatePage()
    {
        if (availableUpdate is null) return;
        try
        {
            // UseShellExecute is needed so the page URL opens with the system's default handler
            // instead of being started as an executable.
            Process.Start(new ProcessStartInfo(availableUpdate.PageUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types are caught and logged; any other exception propagates
            // to the caller.
            localLog.Error("update", "Opening the update page failed", ex);
        }
    }

    private async Task DismissUpdateAsync()
    {
        if (availableUpdate is null) return;
        // The version is captured first because SetAvailableUpdate(null) clears availableUpdate.
        string skippedVersion = availableUpdate.Version;
        SetAvailableUpdate(null);
        // SetAvailableUpdate compares later offers against this value, so the dismissed version is
        // not offered again.
        Settings.SkippedUpdateVersion = skippedVersion;
        if (persistSettingsCallback is not null) await persistSettingsCallback();
    }

    private async Task RunUpdateActionAsync()
    {
        // A local copy keeps this run on one update even if availableUpdate changes while the
        // download is awaited.
        UpdateInfo? update = availableUpdate;
        if (update is null) return;

        if (!CanAutoInstallUpdate)
        {
            OpenUpdatePage();
            return;
        }

        // The phase is set before the first await so the UI disables the buttons and shows the
        // downloading label at once.
        updatePhase = UpdatePhase.Downloading;
        updateErrorText = null;
        Raise(nameof(IsUpdateInstalling));
        Raise(nameof(HasUpdateError));
        Raise(nameof(UpdateErrorMessage));
        Raise(nameof(UpdateActionLabel));
        UpdateActionCommand.RaiseCanExecuteChanged();
        DismissUpdateCommand.RaiseCanExecuteChanged();
        OpenUpdateCommand.RaiseCanExecuteChanged();
        // Progress<T> posts each report to the synchronization context captured when it is
        // created. When it is created on the UI thread, the phase updates and notifications run
        // there.
        var progress = new Progress<UpdatePhase>(phase =>
        {
            updatePhase = phase;
            Raise(nameof(IsUpdateInstalling));
            Raise(nameof(UpdateActionLabel));
        });

        try
        {
            // The null-forgiving operator holds here because CanAutoInstallUpdate returned true
            // only when updateInstaller was non-null.
            await updateInstaller!.DownloadAndInstallAsync(update, progress);
        }
        catch (Exception ex) when (ex is
            HttpRequestException or TimeoutException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The exception message becomes the visible error text, and the Failed phase switches
            // the action label and re-enables the commands.
            updateErrorText = ex.Message;
            updatePhase = UpdatePhase.Failed;
            Raise(nameof(IsUpdateInstalling));
            Raise(nameof(HasUpdateError));
            Raise(nameof(UpdateErrorMessage));
            Raise(nameof(UpdateActionLabel));
            UpdateActionCommand.RaiseCanExecuteChanged();
            DismissUpdateCommand.RaiseCanExecuteChanged();
            OpenUpdateCommand.RaiseCanExecuteChanged();
            localLog.Error("auto-update", "Installing the downloaded update failed", ex);
            return;
        }

        // After a successful install the offer is cleared without raising notifications, and the
        // quit action runs if one was supplied.
        availableUpdate = null;
        updatePhase = null;
        quitForUpdateAction?.Invoke();
    }

    public string Status
    {
        get => statusText;
        private set
        {
            // Set returns false when the value is unchanged, and then the HasStatus notification
            // is skipped.
            if (!Set(ref statusText, value)) return;
            Raise(nameof(HasStatus));
        }
    }
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public string MonitorCountLabel => Localizer.TranslateFormat(StringTable.Hf(), Monitors.Count);
    /// <summary>
    /// The column count follows the monitor count, limited to the range 1 to 3: 0 monitors give 1
    /// column, 2 give 2, 5 give 3.
    /// </summary>
    public int MonitorColumns => Math.Clamp(Monitors.Count, 1, 3);

    public bool IsBusy
    {
        get => busyState;
        private set => Set(ref busyState, value);
    }

    public bool IsDetecting
    {
        get => detecting;
        private set => Set(ref detecting, value);
    }

    /// <summary>
    /// A single capable monitor has nothing to synchronize with, so at least two are required.
    /// </summary>
    public bool CanSynchronizeBrightness
        => Monitors.Count(monitor => monitor.Model.SupportsBrightness) > 1;

    public bool IsBrightnessSyncEnabled
    {
        get => brightnessSyncEnabled;
        private set
        {
            if (!Set(ref brightnessSyncEnabled, value)) return;
            Raise(nameof(BrightnessSyncButtonLabel));
        }
    }

    public string BrightnessSyncButtonLabel
        => Localizer.Translate(IsBrightnessSyncEnabled ? StringTable.gc() : StringTable.gd());

    public bool IsApplyingSynchronizedBrightness
    {
        get => applyingBrightness;
        private set
        {
            if (!Set(ref applyingBrightness, value)) return;
            Raise(nameof(SynchronizedBrightnessCaption));
        }
    }

    public string SynchronizedBrightnessCaption =>
        IsApplyingSynchronizedBrightness
            ? $"{SynchronizedBrightness.ToString(StringTable.aiN())}{StringTable.ain()}{Localizer.Translate(StringTable.Gf())}"
            : $"{SynchronizedBrightness.ToString(StringTable.aiN())}{StringTable.aEn()}";

    public double SynchronizedBrightness
    {
        get => averageBrightness;
        set
        {
            // The checks run in order. Unarmed writes are dropped entirely, and unchanged values
            // stop early. When sync is off, a changed value is still stored and notified but never
            // queued.
            if (!brightnessArmed || !Set(ref averageBrightness, value) || !IsBrightnessSyncEnabled)
            {
                return;
            }
            IsApplyingSynchronizedBrightness = true;
            Raise(nameof(SynchronizedBrightnessCaption));
            // Math.Round defaults to rounding halves to even, so 42.5 queues 42 and 43.5 queues
            // 44.
            brightnessQueue.Enqueue((uint)Math.Round(value));
        }
    }

    public void LoadCachedSnapshots(IReadOnlyList<MonitorSnapshot> snapshots, DateTimeOffset updatedAt)
    {
        // The snapshots are copied into a new array before being passed on.
        MonitorSnapshot[] cachedSnapshots = snapshots.Select(snapshot => snapshot).ToArray();
        SyncDetectedMonitors(cachedSnapshots, null);
        // Snapshots younger than two minutes get one status message and older ones another; for
        // example, a cache saved 90 seconds ago takes the first message.
        TimeSpan age = DateTimeOffset.UtcNow - updatedAt;
        SetStatus(
            age < TimeSpan.FromMinutes(2)
                ? Localizer.TranslateFormat(StringTable.HB(), snapshots.Count)
                : Localizer.TranslateFormat(StringTable.HC(), snapshots.Count),
            true);
    }

    public void RefreshLocalization()
    {
        Raise(nameof(BrightnessSyncButtonLabel));
        Raise(nameof(SynchronizedBrightnessCaption));
        // The property name for this notification comes from the string table rather than nameof.
        Raise(StringTable.aiS());
        foreach (MonitorItemViewModel monitor in Monitors)
        {
            monitor.RefreshLocalization();
        }
    }

    /// <summary>
    /// Runs the core refresh with no cancellation token, so the caller cannot cancel it.
    /// </summary>
    internal Task<MonitorRefreshCompletion> RefreshMonitorsInternal(
        bool silent = false,
        MonitorDetectionMode detectionMode = default)
        => RefreshMonitorsCoreAsync(silent, detectionMode, CancellationToken.None);

    private void RaiseLiveRefreshCompleted(MonitorRefreshCompletion completion)
    {
        // Copying the delegate to a local keeps the null check and the invocation on the same
        // handler list, even if handlers are removed in between.
        Action<MonitorRefreshCompletion>? handlers = liveRefreshCompletedHandler;
        if (handlers is null)
        {
            return;
        }

        // Each handler is called on its own, so an exception from one is logged and the remaining
        // handlers still run.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<MonitorRefreshCompletion>)handler)(completion);
            }
            catch (Exception exception)
            {
                localLog.Error(StringTable.ais(), StringTable.aiT(), exception);
            }
        }
    }
}
