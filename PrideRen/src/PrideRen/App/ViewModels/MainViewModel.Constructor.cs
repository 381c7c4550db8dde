/*
 * Holds the desktop window's monitor state and connects the injected display services to it. The
 * constructor fills in default services where optional ones are absent, builds a preset service, a
 * latest-value brightness queue and the relay commands, and then loads presets in sort order.
 * Discovery snapshots pass through ApplySnapshots, which matches them to saved profiles, adds,
 * updates, reorders or disposes monitor items, and then raises change notifications. Refresh work
 * is chained through runningTask under topologyLock. Separately, refreshLock guards a flag and an
 * in-flight counter that TryRunTracked uses to refuse new work and to complete a waiting source
 * once the last tracked action ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Desktop;
using App.Settings;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.App.SystemServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Optional services left null are replaced with default implementations, and both delay hooks
    /// fall back to Task.Delay, so timing can be injected without changing behaviour otherwise.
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
        IHdrService? hdr = null,
        IDisplayResolutionService? resolution = null,
        DistributionChannel distributionChannel = DistributionChannel.Installed,
        UpdateInstallService? updateInstallService = null,
        Action? quitForUpdate = null,
        IWriteJournal? writeJournal = null,
        Func<TimeSpan, CancellationToken, Task>? stateLayerDelayAsync = null,
        IWindowsDisplayTopologyService? windowsTopology = null,
        Func<TimeSpan, CancellationToken, Task>? topologyDelayAsync = null,
        TimeSpan? topologyConvergenceTimeout = null,
        WindowPlacementService? windowPlacementService = null,
        ChillBrightnessControlService? chillBrightness = null,
        ISoftwareGammaProvider? softwareGamma = null)
    {
        presetKeyResolver = new PresetKeyResolver();
        presetTopologyResolver = new PresetTopologyResolver();
        // Monitor keys are compared without regard to case, matching the case-insensitive Id
        // comparisons used elsewhere in the class.
        monitorStateByKey = new Dictionary<string, ActiveLayer>(StringComparer.OrdinalIgnoreCase);
        monitorKeysById = new Dictionary<Guid, string>();
        pendingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A count of one with a maximum of one allows a single holder at a time.
        refreshGate = new SemaphoreSlim(1, 1);
        refreshLock = new object();
        topologyLock = new object();
        cancellationSource = new CancellationTokenSource();
        // Starts as an already completed task, so GetPendingRefreshTask returns an awaitable value
        // before any refresh has been chained.
        runningTask = Task.CompletedTask;
        selectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        hiddenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        debounceGate = new SerialTaskQueue();
        statusText = string.Empty;
        brightnessByMonitor = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        // Both the synchronized slider value and the relative base start at the midpoint of 50.
        synchronizedBrightnessValue = 50.0;
        targetBrightnessByMonitor = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        relativeBaseBrightness = 50;
        updateCheckService = new RunOnceGate();
        monitorItems = new ObservableCollection<MonitorItemViewModel>();
        inactiveWindowsDisplayItems = new ObservableCollection<InactiveWindowsDisplayViewModel>();
        presetItems = new ObservableCollection<Preset>();
        activeLayerItems = new ObservableCollection<ActiveLayerPill>();

        // The closure keeps openSettings as FallbackAction and this instance as Owner, and several
        // command delegates below are bound to its methods.
        var commands = new CommandClosure { FallbackAction = openSettings, Owner = this };
        windowPlacementService = windowPlacementService ?? new NoOpWindowPlacementService();
        this.windowPlacementService = windowPlacementService;
        this.distributionChannel = distributionChannel;
        // An injected installer always wins; otherwise one is created only when the channel policy
        // allows installer self-update, and the field stays null for other channels.
        this.updateInstallService = updateInstallService
            ?? (DistributionChannelPolicy.AllowsInstallerSelfUpdate(distributionChannel) ? new UpdateInstallService() : null);
        onUpdateChanged = quitForUpdate;
        monitorDiscoveryService = discovery;
        monitorControlService = control;
        primaryDisplayService = primaryDisplay;
        displayScaleService = displayScale;
        displayRefreshRateService = refreshRate ?? new global::Adapters.StubDisplayRefreshRateService();
        displayResolutionService = resolution ?? new global::Adapters.StubDisplayResolutionService();
        hdrService = hdr ?? new DefaultHdrService();
        gpuColorProvider = gpuColor;
        softwareGammaProvider = softwareGamma ?? new DefaultSoftwareGammaService();
        appSettings = settings;
        localLog = log;
        isSimulationMode = simulation;
        onSnapshotsUpdated = persistSnapshots;
        onSyncModeChanged = persistSettings;
        this.writeJournal = writeJournal;
        chillBrightnessService = chillBrightness;
        // Seeded from the saved chill percentage, not from any monitor reading.
        lastBrightnessValue = settings.ChillBrightnessPercent;
        windowsTopologyService = windowsTopology ?? new TopologyService();
        delayAsync = stateLayerDelayAsync ?? Task.Delay;
        retryDelayAsync = topologyDelayAsync ?? Task.Delay;
        // The convergence window is 20 seconds unless a timeout is passed in.
        refreshInterval = topologyConvergenceTimeout ?? TimeSpan.FromSeconds(20);
        // The preset service gets the already resolved services, so any defaults chosen above are
        // shared with it, and it receives null for the ninth argument.
        presetService = new PresetService(
            control,
            discovery,
            primaryDisplay,
            displayScale,
            displayRefreshRateService,
            displayResolutionService,
            hdrService,
            gpuColorProvider,
            null,
            softwareGammaProvider);
        // Brightness values are sent to ApplyBrightnessToAllMonitorsAsync through this queue; a failure
        // is reported through the closure, and the queue becoming idle clears the brightness sync
        // state.
        latestBrightnessQueue = new LatestValueQueue<uint>(ApplyBrightnessToAllMonitorsAsync);
        latestBrightnessQueue.Failed += commands.ReportError;
        latestBrightnessQueue.BecameIdle += commands.ClearBrightnessSync;

        // The second argument is the can-execute predicate; null leaves the command always
        // enabled.
        refreshRelayCommand = new AsyncRelayCommand(commands.RefreshAllAsync, null);
        settingsRelayCommand = new RelayCommand(commands.FallbackAction, null);
        openPresetsSettingsRelayCommand = new RelayCommand(commands.OpenAutomationSettings, null);
        openDiagnosticLogRelayCommand = new RelayCommand(commands.ShowDiagnosticLog, commands.CanShowDiagnosticLog);
        dismissStatusRelayCommand = new RelayCommand(commands.ResetStatus, null);
        toggleBrightnessSyncRelayCommand = new RelayCommand(ToggleBrightnessSync, commands.GetCanSynchronizeBrightness);
        toggleChillRelayCommand = new AsyncRelayCommand(ToggleChillAsync, commands.GetCanToggleChill);
        ToggleFocusCommand = new AsyncRelayCommand(commands.ToggleFocusTask, commands.GetCanToggleFocus);
        dismissUpdateRelayCommand = new AsyncRelayCommand(DismissUpdateAsync, commands.HasUpdateTarget);
        updateActionRelayCommand = new AsyncRelayCommand(ApplyUpdateAsync, commands.HasUpdateInstallerReady);

        // Presets are added in ascending SortOrder; the order of the settings list itself is left
        // as it is.
        foreach (var preset in settings.Presets.OrderBy(item => item.Order))
        {
            Presets.Add(preset);
        }
    }

    /// <summary>
    /// Replaces the gate created in the constructor and rejects null.
    /// </summary>
    internal void SetSnapshotStore(RunOnceGate gate)
    {
        updateCheckService = gate ?? throw new ArgumentNullException(nameof(gate));
    }

    /// <summary>
    /// Must be called before any code path reads stateLayerCoordinator; null is rejected.
    /// </summary>
    internal void SetStateLayerCoordinator(StateLayerCoordinator coordinator)
    {
        stateLayerCoordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    /// <summary>
    /// Every hook is optional, and calling this again overwrites all five, including with nulls.
    /// The diagnostic log command's can-execute depends on a stored handler, so it is re-raised,
    /// and the pills are rebuilt because the new hooks may add or remove pills.
    /// </summary>
    internal void ConfigureActiveLayerHooks(
        Action? openAutomationSettings = null,
        Action? showDiagnosticLog = null,
        Func<(string Title, Func<Task> GetDiagnostics)?>? getActiveApplicationLayer = null,
        Action? withdrawApplicationLayer = null,
        Func<string>? getCursorMonitorId = null)
    {
        onOpenAutomationSettings = openAutomationSettings;
        onShowDiagnosticLog = showDiagnosticLog;
        activeApplicationLayerProvider = getActiveApplicationLayer;
        onWithdrawApplicationLayer = withdrawApplicationLayer;
        cursorMonitorIdProvider = getCursorMonitorId;
        OpenDiagnosticLogCommand.RaiseCanExecuteChanged();
        RefreshActiveLayers();
    }

    /// <summary>
    /// Rebuilds the pill list from scratch in a fixed order: chill, focus, application layer,
    /// grouping and prevent-sleep, so repeated calls never duplicate entries.
    /// </summary>
    public void RefreshActiveLayers()
    {
        var closure = new ActiveLayerClosure { Owner = this };
        ActiveLayerPills.Clear();
        if (chillActive)
        {
            ActiveLayerPills.Add(new ActiveLayerPill(Localizer.Get("ChillAppliedFormat", Settings.ChillBrightnessPercent), null, null));
        }
        if (isFocusActive)
        {
            // The follow-cursor wording is used only when FocusFollowCursor is on and the
            // coordinator is not busy; otherwise the plain focus wording applies.
            var focusKey = Settings.FocusFollowCursor && !isFocusForced ? "FocusFollowLayerFormat" : "FocusLayerFormat";
            ActiveLayerPills.Add(new ActiveLayerPill(
                Localizer.Get(focusKey, focusedMonitorName ?? string.Empty),
                Localizer.Get("WithdrawFromHardwareTooltip"),
                ToggleFocusCommand));
        }
        // A null result from the hook, or no hook at all, means no application pill; otherwise the
        // tuple is stored on the closure so its withdraw command can use it later.
        var application = activeApplicationLayerProvider?.Invoke();
        if (application is not null)
        {
            closure.Step = application.Value;
            ActiveLayerPills.Add(new ActiveLayerPill(
                Localizer.Get("ActiveApplicationLayerFormat", closure.Step.Item1),
                Localizer.Get("WithdrawApplicationLayerTooltip"),
                new AsyncRelayCommand(closure.RunStepAsync, null)));
        }
        if (Monitors.Any(monitor => monitor.IsGrouped))
        {
            ActiveLayerPills.Add(new ActiveLayerPill(Localizer.Get("GroupAppliedFormat"), null, null));
        }
        if (Settings.PreventSystemSleep)
        {
            // The pill always shows while the setting is on, but it gets a tooltip and a withdraw
            // command only when the withdrawal hook is set.
            ActiveLayerPills.Add(new ActiveLayerPill(
                Localizer.Get("PreventSleepLayerLabel"),
                onWithdrawApplicationLayer is not null ? Localizer.Get("WithdrawFromHardwareTooltip") : null,
                onWithdrawApplicationLayer is not null ? new RelayCommand(closure.RunStepAndRefresh, null) : null));
        }

        // Bindings on the derived properties are not updated by changes to the collection, so they
        // are raised by hand after each rebuild.
        Raise(nameof(HasActiveLayers));
        Raise(nameof(ActiveLayerSummary));
    }

    /// <summary>
    /// An update whose version equals the skipped version, compared without case, is treated as no
    /// update. Each call also clears the phase and the error message, and then re-raises every
    /// update property and both command states.
    /// </summary>
    public void SetAvailableUpdate(UpdateInfo? update)
    {
        if (update is not null && string.Equals(update.Version, Settings.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
        {
            update = null;
        }

        availableUpdate = update;
        updatePhase = null;
        updateErrorMessage = null;
        Raise(nameof(HasUpdateAvailable));
        Raise(nameof(UpdateAvailableLabel));
        Raise(nameof(UpdateActionLabel));
        Raise(nameof(IsUpdateInstalling));
        Raise(nameof(HasUpdateError));
        Raise(nameof(UpdateErrorMessage));
        DismissUpdateCommand.RaiseCanExecuteChanged();
        UpdateActionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Does nothing without an available update. The page is opened through shell execute, and only
    /// launch failures of the two caught types are logged instead of thrown.
    /// </summary>
    private void OpenUpdatePage()
    {
        if (availableUpdate is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(availableUpdate.PageUrl) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            localLog.Error("Updates", "Unable to open the update page.", exception);
        }
    }

    private partial Task ApplyUpdateAsync();

    private partial Task DismissUpdateAsync();

    /// <summary>
    /// Each cached snapshot is copied with IsBuiltInDisplay forced to false before it is applied.
    /// The status reads as live when the cache is under two minutes old, so 90 seconds gives live
    /// and 3 minutes gives cached; a future timestamp gives a negative age and also reads as live.
    /// </summary>
    public void LoadCachedSnapshots(IReadOnlyList<MonitorSnapshot> snapshots, DateTimeOffset updatedAt)
    {
        var cachedMonitors = snapshots.Select(snapshot => snapshot with { IsBuiltInDisplay = false }).ToArray();
        ApplySnapshots(cachedMonitors);

        var age = DateTimeOffset.UtcNow - updatedAt;
        SetStatus(age < TimeSpan.FromMinutes(2)
            ? Localizer.Get("MonitorsLiveFormat", snapshots.Count)
            : Localizer.Get("MonitorsCachedFormat", snapshots.Count), true, false);
    }

    /// <summary>
    /// Raises the window-level text properties and then passes the refresh to every monitor item.
    /// </summary>
    public void RefreshLocalization()
    {
        Raise(nameof(MonitorCountLabel));
        Raise(nameof(ChillLockedLabel));
        Raise(nameof(ChillButtonLabel));
        Raise(nameof(SyncModeLabel));
        Raise(nameof(SyncModeToolTip));
        Raise(nameof(SynchronizedBrightnessCaption));
        Raise(nameof(UpdateAvailableLabel));
        Raise(nameof(UpdateActionLabel));
        RefreshActiveLayers();

        foreach (var monitor in Monitors)
        {
            monitor.RefreshLocalization();
        }
    }

    public partial Task<MonitorRefreshResult> RefreshAsync(
        bool silent = false,
        MonitorDetectionMode detectionMode = MonitorDetectionMode.Fast);

    public partial Task<MonitorRefreshResult> RefreshDisplaySettingsAsync();

    /// <summary>
    /// Forwards to the internal refresh with a default cancellation token.
    /// </summary>
    internal Task<MonitorRefreshCompletion> RefreshWithOptions(
        bool forceRefresh = false,
        MonitorDetectionMode detectionMode = MonitorDetectionMode.Fast,
        bool ignoreThrottle = false)
    {
        return RefreshMonitorsInternal(forceRefresh, detectionMode, default, ignoreThrottle);
    }

    internal partial Task RefreshDisplaysAsync();

    /// <summary>
    /// Read under the same lock that ChainPendingRefresh uses to replace the task, so the caller
    /// gets the most recently chained one.
    /// </summary>
    internal Task GetPendingRefreshTask()
    {
        lock (topologyLock)
        {
            return runningTask;
        }
    }

    private partial Task<MonitorRefreshCompletion> RefreshMonitorsInternal(
        bool forceRefresh,
        MonitorDetectionMode detectionMode,
        CancellationToken cancellationToken = default,
        bool ignoreThrottle = false);

    private partial Task<MonitorRefreshCompletion> RefreshMonitorsGuarded(
        bool suppressBusy,
        MonitorDetectionMode detectionMode,
        CancellationToken cancellationToken,
        bool forceRefresh);

    /// <summary>
    /// Returns the refresh-queued flag under refreshLock, the same lock TryRunTracked uses to set
    /// and check it.
    /// </summary>
    private bool IsShuttingDown()
    {
        lock (refreshLock)
        {
            return isRefreshQueued;
        }
    }

    /// <summary>
    /// Under topologyLock the current task is given to the runner as SyncTask and replaced by the
    /// new run, so two callers cannot both capture the same previous task. Suppressing flow keeps
    /// the caller's ExecutionContext, such as AsyncLocal values, out of the new task.
    /// </summary>
    private void ChainPendingRefresh()
    {
        lock (topologyLock)
        {
            var runner = new BrightnessSyncRunner { Owner = this, SyncTask = runningTask };
            using (ExecutionContext.SuppressFlow())
            {
                runningTask = Task.Run(runner.RunSyncAsync);
            }
        }
    }

    /// <summary>
    /// Throws OperationCanceledException when the token is cancelled or when the refresh-queued
    /// flag is set.
    /// </summary>
    private void ThrowIfShuttingDown(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsShuttingDown())
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    /// <summary>
    /// Returns false without running once the flag is set. Otherwise it counts the action as in
    /// flight, runs it outside the lock, and always decrements the count in finally, even when the
    /// action throws. When the flag is set and both counters reach zero, completionSource is
    /// completed. For example, with two actions in flight the first to finish brings the count to 1
    /// with no completion, and the second brings it to 0 and completes it.
    /// </summary>
    private bool TryRunTracked(Action action)
    {
        lock (refreshLock)
        {
            if (isRefreshQueued)
            {
                return false;
            }
            retryAttempt++;
        }

        try
        {
            action();
            return true;
        }
        finally
        {
            lock (refreshLock)
            {
                retryAttempt--;
                if (isRefreshQueued && pendingRefreshCount == 0 && retryAttempt == 0)
                {
                    completionSource?.TrySetResult();
                }
            }
        }
    }

    /// <summary>
    /// The delegate is copied to a local first, so a concurrent unsubscribe cannot change the list
    /// being walked. Each handler runs on its own, and a handler that throws is logged without
    /// stopping the ones after it.
    /// </summary>
    private void RaiseRefreshCompleted(MonitorRefreshCompletion completion)
    {
        var handlers = liveRefreshCompletedHandler;
        if (handlers is null)
        {
            return;
        }

        foreach (Action<MonitorRefreshCompletion> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(completion);
            }
            catch (Exception exception)
            {
                localLog.Error("MonitorRefresh", "A refresh completion handler failed.", exception);
            }
        }
    }

    /// <summary>
    /// The signature is built from the snapshots' stable ids. When it equals the stored one the
    /// method returns, so an unchanged layout never re-applies a preset. The new signature is
    /// stored before matching, so a layout with no matching preset is not checked again until the
    /// layout changes. A null automation list counts as empty, and the first preset by SortOrder
    /// whose id is in the set wins.
    /// </summary>
    private void ApplyTopologySignature(IReadOnlyList<MonitorSnapshot> snapshots)
    {
        var matcher = new AutomationMatcher
        {
            Signature = TopologySignature.Compute(snapshots.Select(snapshot => snapshot.Identity.StableId)),
        };
        if (string.Equals(matcher.Signature, lastUpdateVersion, StringComparison.Ordinal))
        {
            return;
        }

        lastUpdateVersion = matcher.Signature;
        matcher.PresetIds = (Settings.Automations ?? new List<Automation>())
            .Where(matcher.MatchesSignatureAutomation)
            .Select(automation => automation.PresetId!.Value)
            .ToHashSet();
        var preset = Settings.Presets.OrderBy(item => item.Order).FirstOrDefault(matcher.IsPresetInSet);
        if (preset is null)
        {
            return;
        }

        localLog.Information("Automation", "Applying preset '" + preset.Name + "'.");
        ApplyPresetAsync(preset, WriteOrigin.Automation);
    }

    /// <summary>
    /// Snapshots are ordered by display order and then by their own Order. Pending preset values
    /// are laid over them only while lastPresetKey is set, the current time is before
    /// lastRefreshedAt, and at least one snapshot is awaiting a preset refresh; in every other case
    /// the key is cleared.
    /// </summary>
    private void ApplySnapshots(
        IReadOnlyList<MonitorSnapshot> snapshots,
        IReadOnlyDictionary<string, int>? inputGenerationsBeforeDetect = null)
    {
        var orderedSnapshots = snapshots.OrderBy(GetDisplayOrder).ThenBy(item => item.PhysicalIndex).ToArray();
        if (lastPresetKey is not null && DateTimeOffset.UtcNow < lastRefreshedAt && orderedSnapshots.Any(IsAwaitingPresetRefresh))
        {
            orderedSnapshots = orderedSnapshots.Select(ApplyPendingPresetValues).ToArray();
        }
        else
        {
            lastPresetKey = null;
        }

        // Ids in the new snapshots are removed from hiddenKeys. Monitors that pass
        // IsRetainedMonitor keep their place even when they are missing from this detection.
        var retainedIds = orderedSnapshots
            .Select(snapshot => snapshot.Identity.StableId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        hiddenKeys.RemoveWhere(retainedIds.Contains);
        foreach (var monitor in Monitors.Where(IsRetainedMonitor))
        {
            retainedIds.Add(monitor.Id);
        }

        // Walks backwards so that removals do not shift the indices still to be visited, and
        // disposes each item before removing it.
        for (var index = Monitors.Count - 1; index >= 0; index--)
        {
            if (!retainedIds.Contains(Monitors[index].Id))
            {
                Monitors[index].Dispose();
                Monitors.RemoveAt(index);
            }
        }

        for (var index = 0; index < orderedSnapshots.Length; index++)
        {
            var match = new MonitorClosure { Snapshot = orderedSnapshots[index] };
            var profile = Settings.Monitors.FirstOrDefault(match.MatchesSnapshotProfileById);
            if (profile is null)
            {
                // A monitor with no saved profile gets one built from its identity; the profile is
                // added to the settings and has no custom name.
                var created = new MonitorProfile
                {
                    StableId = match.Snapshot.Identity.StableId,
                    HardwareStableId = match.Snapshot.Identity.StableId,
                    CustomName = null,
                    Manufacturer = match.Snapshot.Identity.Manufacturer,
                    ProductCode = match.Snapshot.Identity.ProductCode,
                    SerialNumber = match.Snapshot.Identity.SerialNumber,
                    LastKnownDisplayPath = match.Snapshot.Identity.DisplayPath,
                    LastKnownDeviceName = match.Snapshot.Identity.DeviceName,
                };
                // A pending target brightness for this monitor takes priority over the brightness
                // the snapshot reports.
                created.LastKnownBrightness = GetTargetBrightness(match.Snapshot.Identity.StableId) ?? match.Snapshot.Brightness;
                // The new profile is placed after the largest existing display order, with missing
                // values counted as -1. For orders 0, 2 and null the result is 3, and an empty
                // list gives 0.
                created.DisplayOrder = Settings.Monitors.Select(item => item.DisplayOrder ?? -1).DefaultIfEmpty(-1).Max() + 1;
                profile = created;
                Settings.Monitors.Add(profile);
            }

            // Existing profiles that have no brightness yet are filled in the same way as new
            // ones.
            if (profile.LastKnownBrightness is null)
            {
                profile.LastKnownBrightness = GetTargetBrightness(match.Snapshot.Identity.StableId) ?? match.Snapshot.Brightness;
            }

            // New items are inserted at the snapshot's index and existing ones are updated and
            // moved there. Because earlier positions are already fixed, the front of the list ends
            // up in snapshot order.
            var existing = Monitors.FirstOrDefault(match.MatchesSnapshotItem);
            if (existing is null)
            {
                Monitors.Insert(index, new MonitorItemViewModel(
                    match.Snapshot,
                    profile,
                    monitorControlService,
                    displayScaleService,
                    displayRefreshRateService,
                    displayResolutionService,
                    hdrService,
                    OnMonitorStatus,
                    SetMonitorBrightnessAsync,
                    gpuColorProvider,
                    localLog,
                    IsChillActive,
                    softwareGammaProvider));
            }
            else
            {
                // An input generation captured before detection is used when one was passed for
                // this id; otherwise the item keeps its current generation.
                var inputGeneration = inputGenerationsBeforeDetect is not null
                    ? inputGenerationsBeforeDetect.GetValueOrDefault(match.Snapshot.Identity.StableId, existing.InputGeneration)
                    : existing.InputGeneration;
                existing.ApplySnapshot(match.Snapshot, inputGeneration);
                var currentIndex = Monitors.IndexOf(existing);
                if (currentIndex != index)
                {
                    Monitors.Move(currentIndex, index);
                }
            }
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Brightness sync is turned off whenever synchronizing is no longer possible, such as when
    /// fewer monitors remain, and the monitors-refreshed handler is invoked last, after every
    /// notification.
    /// </summary>
    private void RaiseStateChanged()
    {
        Raise(nameof(HasMonitors));
        Raise(nameof(HasNoMonitors));
        Raise(nameof(MonitorCount));
        // Called with a null check.
        ToggleFocusCommand?.RaiseCanExecuteChanged();
        Raise(nameof(CanToggleFocus));
        Raise(nameof(MonitorCountLabel));
        Raise(nameof(HasMultipleMonitors));
        Raise(nameof(CanSynchronizeBrightness));
        ToggleBrightnessSyncCommand.RaiseCanExecuteChanged();
        if (!CanSynchronizeBrightness)
        {
            IsBrightnessSyncEnabled = false;
        }
        monitorsRefreshedHandler?.Invoke(this, EventArgs.Empty);
    }

    public partial Task SetPrimaryDisplayAsync(MonitorItemViewModel monitor);

    /// <summary>
    /// Marks as primary only the monitor whose Id matches without regard to case and clears every
    /// other one; an unknown id clears them all.
    /// </summary>
    private void UpdateActiveMonitor(string monitorId)
    {
        foreach (var monitor in Monitors)
        {
            monitor.SetPrimary(string.Equals(monitor.Id, monitorId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
