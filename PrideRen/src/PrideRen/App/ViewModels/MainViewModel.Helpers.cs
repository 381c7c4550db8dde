using App.Desktop;
using PrideRen.App.SystemServices;
using System.Windows.Threading;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App.ViewModels;

/// <summary>
/// What the preset queue hands back: the preset's result, the notice for the state layers (null
/// when no journal recorded the keys), and the request it answers.
/// </summary>
internal sealed record PresetApplyOutcome(PresetApplicationResult Result, PresetAppliedNotification? Notification, object? RequestToken);

// The helpers the newer partials call and no file holds.
public sealed partial class MainViewModel
{
    /// <summary>The chill layer a monitor's brightness is held by.</summary>
    private sealed record ActiveLayer(Guid LayerId, StateLayerPriority Priority);

    /// <summary>A key a preset writes, the value it asks for, and the journal's entry before it.</summary>
    private sealed record MonitorKeyEntry(WriteKey Key, object? DesiredValue, WriteJournalEntry? Before);

    private bool brightnessSequenceActive;

    public void ArmSynchronizedBrightnessInput() => syncReady = true;

    public void BeginSynchronizedBrightnessInput()
    {
        ArmSynchronizedBrightnessInput();
        // Repeated slider events open and close only one queue sequence.
        if (brightnessSequenceActive)
        {
            return;
        }

        brightnessSequenceActive = true;
        latestBrightnessQueue.BeginSequence();
    }

    public void EndSynchronizedBrightnessInput()
    {
        if (!brightnessSequenceActive)
        {
            return;
        }

        brightnessSequenceActive = false;
        latestBrightnessQueue.EndSequence();
    }

    void ISliderInteractionTarget.ArmInput() => ArmSynchronizedBrightnessInput();
    void ISliderInteractionTarget.BeginInput() => BeginSynchronizedBrightnessInput();
    void ISliderInteractionTarget.EndInput() => EndSynchronizedBrightnessInput();

    private sealed partial class DelegateCache
    {
        internal static readonly DelegateCache DelegateFactory = new();

        internal string MonitorOrderKey(MonitorItemViewModel monitor) => monitor.Id;

        internal int MonitorOrderValue(MonitorItemViewModel monitor) => monitor.InputGeneration;

        internal string MonitorSnapshotKey(MonitorItemViewModel monitor) => monitor.Id;

        internal MonitorSnapshot MonitorSnapshotValue(MonitorItemViewModel monitor) => monitor.Snapshot;

        internal MonitorSnapshot MonitorSnapshotForPrimary(MonitorItemViewModel monitor) => monitor.Snapshot;
    }

    private sealed partial class MonitorTopologyBinding
    {
        internal bool MatchesMonitorId(WindowsDisplayTopologyTarget target)
            => string.Equals(target.MonitorId, Monitor.Id, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ProfileTargetMatcher
    {
        public WindowsDisplayTopologyTarget Target = null!;

        internal bool MatchesStableId(MonitorProfile profile)
            => string.Equals(profile.StableId, Target.MonitorId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Turns a display back on after its monitor was sent to another PC, and switches the monitor back to the input it showed here.</summary>
    private sealed partial class BringBackDisplayContext
    {
        public MainViewModel Owner = null!;
        public string MonitorId = string.Empty;
        public byte ReturnInputCode;

        internal bool MatchesProfileStableId(MonitorProfile profile)
            => string.Equals(profile.StableId, MonitorId, StringComparison.OrdinalIgnoreCase);

        internal bool MatchesItemId(MonitorItemViewModel monitor)
            => string.Equals(monitor.Id, MonitorId, StringComparison.OrdinalIgnoreCase);

        private static string DescribeReturnInput(MonitorProfile? profile, byte code) => FormatInputValue(profile, code);
    }

    /// <summary>Log categories of the preset apply.</summary>
    private static class LogEvents
    {
        public const string PresetApplyStart = nameof(PresetApplyStart);
        public const string WindowPlacementApplyFailed = nameof(WindowPlacementApplyFailed);
    }
}

public sealed partial class MainViewModel
{
    public partial async Task<MonitorRefreshResult> RefreshAsync(bool silent, MonitorDetectionMode detectionMode)
        => (await RefreshMonitorsInternal(silent, detectionMode)).Result;

    /// <summary>A silent refresh after Windows changed the display settings.</summary>
    public partial Task<MonitorRefreshResult> RefreshDisplaySettingsAsync() => RefreshAsync(true);

    /// <summary>A full detection, as the refresh button runs it.</summary>
    internal partial Task RefreshDisplaysAsync() => RefreshAsync(false, MonitorDetectionMode.Full);

    private partial Task<MonitorRefreshCompletion> RefreshMonitorsInternal(
        bool forceRefresh,
        MonitorDetectionMode detectionMode,
        CancellationToken cancellationToken,
        bool ignoreThrottle)
        => RefreshMonitorsGuarded(forceRefresh, detectionMode, cancellationToken, ignoreThrottle);
}

// Status, flyout state and the entry points the App calls.
public sealed partial class MainViewModel
{
    /// <summary>How long a finished status stays before it clears itself.</summary>
    private static readonly TimeSpan StatusClearDelay = TimeSpan.FromSeconds(5);

    /// <summary>How long the cursor must stay on another display before focus follows it.</summary>
    private static readonly TimeSpan FocusFollowDwell = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan FocusFollowInterval = TimeSpan.FromMilliseconds(250);

    public AsyncRelayCommand ToggleFocusCommand { get; }

    public bool HasMonitors => Monitors.Count > 0;

    public bool HasNoMonitors => Monitors.Count == 0;

    public bool HasMultipleMonitors => Monitors.Count > 1;

    public int MonitorCount => Monitors.Count;

    /// <summary>Focus dims the other displays, so it needs two displays that can be dimmed; ending it is always possible.</summary>
    public bool CanToggleFocus => !isFocusWriting
        && (isFocusActive || Monitors.Count(DelegateCache.DelegateFactory.IsAdjustableWhilePowered) > 1);

    public string ActiveLayerSummary => string.Join(Environment.NewLine, ActiveLayerPills.Select(pill => pill.Label));

    /// <summary>
    /// Shows a status. A finished one (<paramref name="clearLater"/>) clears itself after a while
    /// unless a newer status replaced it.
    /// </summary>
    private void SetStatus(string message, bool clearLater, bool isError)
    {
        var revision = Interlocked.Increment(ref overlayRevision);
        Status = message;
        IsStatusError = isError;
        if (clearLater)
        {
            _ = ClearStatusAfterDelayAsync(revision, StatusClearDelay);
        }
    }

    /// <summary>A monitor card's own status line.</summary>
    private void OnMonitorStatus(string message) => SetStatus(message, true, false);

    /// <summary>Ends the chill and focus layers the monitors still hold, so their brightness goes back before exit.</summary>
    public async Task ReleaseAsync()
    {
        if (isFocusActive || brightnessByMonitor.Count > 0)
        {
            await FlushBrightnessSyncAsync(false);
        }

        if (chillBrightnessService is not null && stateLayerCoordinator is not null && (chillActive || chillBrightnessService.IsActive))
        {
            var result = await RunChillLayerDeactivationAsync(true, CancellationToken.None);
            chillActive = chillBrightnessService.IsActive;
            if (result.FailureCount > 0)
            {
                localLog.Error(UiStrings.ChillLogSource(), UiStrings.ChillDeactivationFailed(), null);
            }
        }
    }

    /// <summary>
    /// Refuses new work, cancels what runs and completes once the tracked work in flight has ended.
    /// </summary>
    public Task StopAsync()
    {
        TaskCompletionSource stopped;
        lock (refreshLock)
        {
            if (completionSource is null)
            {
                isRefreshQueued = true;
                completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                if (pendingRefreshCount == 0 && retryAttempt == 0)
                {
                    completionSource.TrySetResult();
                }
            }

            stopped = completionSource;
        }

        StopFocusFollow();
        cancellationSource.Cancel();
        return Task.WhenAll(stopped.Task, GetPendingRefreshTask());
    }

    private void PrepareForUpdateInstall() => _ = StopAsync();

    private void OnUpdateInstallProgress(UpdateInstallProgress progress)
    {
        updatePhase = progress.Phase;
        Raise(nameof(IsUpdateInstalling));
        Raise(nameof(HasUpdateError));
        Raise(nameof(UpdateActionLabel));
        UpdateActionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Takes over settings changed elsewhere: the panel switches, the presets and each monitor's profile and order.</summary>
    public void ReloadSettings()
    {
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
        Raise(nameof(ChillLockedLabel));
        Raise(nameof(IsRelativeBrightnessSync));
        Raise(nameof(SyncModeLabel));
        Raise(nameof(SyncModeToolTip));
        Presets.Clear();
        foreach (var preset in Settings.Presets.OrderBy(preset => preset.Order))
        {
            Presets.Add(preset);
        }

        Raise(nameof(HomePresets));
        Raise(nameof(HasHomePresets));
        Raise(nameof(HasNoHomePresets));
        foreach (var monitor in Monitors)
        {
            monitor.ApplyProfile(Settings.Monitors.FirstOrDefault(new MonitorStableIdMatcher { Monitor = monitor }.MatchesMonitorStableId));
        }

        // OrderBy is stable and Move keeps the bound items.
        var ordered = Monitors.OrderBy(monitor => GetDisplayOrder(monitor.Snapshot)).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var currentIndex = Monitors.IndexOf(ordered[index]);
            if (currentIndex != index)
            {
                Monitors.Move(currentIndex, index);
            }
        }

        RefreshActiveLayers();
    }

    /// <summary>Shows or clears the brightness schedule a monitor runs under.</summary>
    internal void SetAutomationIndicator(string monitorId, AutomationIndicator? indicator)
    {
        Monitors.FirstOrDefault(new MonitorIdFilter { MonitorId = monitorId }.MatchesMonitorId)?.SetSchedule(indicator);
        RefreshActiveLayers();
    }

    /// <summary>The saved order of a monitor; one without a profile or order goes last.</summary>
    private int GetDisplayOrder(MonitorSnapshot snapshot)
        => Settings.Monitors.FirstOrDefault(new SnapshotProfileFilter { Snapshot = snapshot }.MatchesSnapshotProfile)?.DisplayOrder ?? int.MaxValue;

    /// <summary>
    /// A primary display just set may still be reported as before by a detection that started
    /// earlier; such a snapshot disagrees with the pending primary.
    /// </summary>
    private bool IsAwaitingPresetRefresh(MonitorSnapshot snapshot)
        => snapshot.IsPrimary != string.Equals(snapshot.Identity.StableId, lastPresetKey, StringComparison.OrdinalIgnoreCase);

    private MonitorSnapshot ApplyPendingPresetValues(MonitorSnapshot snapshot)
        => snapshot with { IsPrimary = string.Equals(snapshot.Identity.StableId, lastPresetKey, StringComparison.OrdinalIgnoreCase) };

    /// <summary>A monitor turned off here stays listed until Windows confirms it gone.</summary>
    private bool IsRetainedMonitor(MonitorItemViewModel monitor) => hiddenKeys.Contains(monitor.Id);

    private uint? GetTargetBrightness(string monitorId)
        => targetBrightnessByMonitor.TryGetValue(monitorId, out var brightness) ? brightness : null;

    /// <summary>
    /// Once a detection confirmed monitors back, they stop counting as turned off; monitors
    /// confirmed gone are marked turned off and leave the list.
    /// </summary>
    private void ConfirmMonitorsRefreshed(IReadOnlyCollection<string> monitorIds, bool enabled)
    {
        if (enabled)
        {
            foreach (var monitorId in monitorIds)
            {
                hiddenKeys.Remove(monitorId);
            }

            return;
        }

        var removed = false;
        foreach (var monitorId in monitorIds)
        {
            if (selectedKeys.Contains(monitorId))
            {
                continue;
            }

            hiddenKeys.Add(monitorId);
            for (var index = Monitors.Count - 1; index >= 0; index--)
            {
                if (string.Equals(Monitors[index].Id, monitorId, StringComparison.OrdinalIgnoreCase))
                {
                    Monitors[index].Dispose();
                    Monitors.RemoveAt(index);
                    removed = true;
                }
            }
        }

        if (removed)
        {
            RaiseStateChanged();
        }
    }

    /// <summary>The snapshots as the monitor cards hold them, with the inputs the user edited.</summary>
    private IReadOnlyList<MonitorSnapshot> GetMonitorSnapshots()
        => Monitors.Select(DelegateCache.DelegateFactory.WithInputSources).ToArray();

    /// <summary>
    /// The saved profiles for the Windows topology, each with the display path its monitor has now
    /// when exactly one live monitor reports one.
    /// </summary>
    private IReadOnlyList<MonitorProfile> GetTopologyProfiles()
    {
        var cache = DelegateCache.DelegateFactory;
        var livePaths = Monitors.Select(cache.ItemSnapshot)
            .Where(cache.HasDisplayPath)
            .GroupBy(cache.SnapshotStableId, StringComparer.OrdinalIgnoreCase)
            .Where(cache.HasSingleSnapshot)
            .ToDictionary(cache.GroupKey, cache.SingleDisplayPath, StringComparer.OrdinalIgnoreCase);
        foreach (var profile in Settings.Monitors)
        {
            if (livePaths.TryGetValue(profile.StableId, out var path))
            {
                profile.LastKnownDisplayPath = path;
            }
        }

        return Settings.Monitors.ToArray();
    }

    private bool IsManagedMonitorId(string monitorId)
        => Settings.Monitors.Any(profile => string.Equals(profile.StableId, monitorId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lists the inactive displays; a display turned off here and its monitor sent to another PC can be brought back.</summary>
    public Task EnableWindowsDisplayAsync(string monitorId)
        => debounceGate.Enqueue(new TopologyMutationRunner { Owner = this, monitorIds = [monitorId], fallbackMonitorIds = [] }.ApplyTopologyMutationAsync);

    public Task DisableWindowsDisplayAsync(MonitorItemViewModel monitor)
        => debounceGate.Enqueue(new TopologyMutationRunner { Owner = this, monitorIds = [], fallbackMonitorIds = [monitor.Id] }.ApplyTopologyMutationAsync);

    public Task BringBackDisplayFromOtherPcAsync(string monitorId, byte returnInputCode)
        => debounceGate.Enqueue(new BringBackDisplayContext { Owner = this, MonitorId = monitorId, ReturnInputCode = returnInputCode }.BringBackDisplayAsync);

    /// <summary>Switches the monitor to another PC's input and turns its display off here.</summary>
    public Task SendToOtherPcAsync(MonitorItemViewModel monitor, InputSource input)
        => debounceGate.Enqueue(() => ApplyInputAsync(monitor, input));

    /// <summary>
    /// The name of an input code for a monitor: the user's own input of that code, the remembered
    /// return input, or else the code itself ("0x0F").
    /// </summary>
    private static string FormatInputValue(MonitorProfile? profile, byte code)
        => profile?.CustomInputs.FirstOrDefault(input => input.Code == code)?.Name
            ?? (profile?.KvmReturnInputCode == code ? profile.KvmReturnInputName : null)
            ?? $"0x{code:X2}";

    private static string GetMonitorName(string monitorId, IReadOnlyDictionary<string, string> names)
        => names.TryGetValue(monitorId, out var name) ? name : monitorId;

    /// <summary>
    /// Sums up an apply from every monitor, input and primary display outcome: all successful (or
    /// none at all) is a success, some is partial, none is a failure.
    /// </summary>
    internal static PresetApplicationResult BuildApplyResult(
        Guid presetId,
        IReadOnlyList<MonitorOperationResult> results,
        IReadOnlyList<PresetInputApplicationResult> inputResults,
        MonitorOperationResult? primaryDisplayResult)
    {
        var outcomes = results
            .Concat(inputResults.Select(input => input.Result))
            .Append(primaryDisplayResult)
            .OfType<MonitorOperationResult>()
            .ToArray();
        var status = outcomes.All(DelegateCache.DelegateFactory.IsSuccess)
            ? PresetApplicationStatus.Success
            : outcomes.Any(DelegateCache.DelegateFactory.IsSuccess)
                ? PresetApplicationStatus.PartialSuccess
                : PresetApplicationStatus.Failed;
        return new PresetApplicationResult(presetId, status, results)
        {
            InputResults = inputResults,
            PrimaryDisplayResult = primaryDisplayResult
        };
    }

    /// <summary>
    /// Produces at most ten intermediate values ending exactly at the target; an empty list means
    /// nothing to write. For example, 20→23 gives 21, 22, 23, and 0→100 gives 10, 20, …, 100.
    /// </summary>
    internal static IReadOnlyList<uint> BuildBrightnessSteps(uint from, uint to)
    {
        if (from == to)
        {
            return Array.Empty<uint>();
        }

        // The subtraction is done in long so that a lower target cannot wrap around as uint.
        var stepCount = (int)Math.Min(10L, Math.Abs((long)to - from));
        var steps = new List<uint>(stepCount);
        for (var step = 1; step <= stepCount; step++)
        {
            var value = (uint)Math.Clamp(
                Math.Round(from + ((double)to - from) * step / stepCount, MidpointRounding.AwayFromZero),
                0d,
                100d);
            // Rounding can land two steps on the same value, so only changes are kept.
            if (steps.Count == 0 || steps[^1] != value)
            {
                steps.Add(value);
            }
        }

        steps[^1] = to;
        return steps;
    }

    /// <summary>Unknown transition values throw rather than defaulting to some duration.</summary>
    internal static TimeSpan GetTransitionDuration(PresetTransition transition) => transition switch
    {
        PresetTransition.Instant => TimeSpan.Zero,
        PresetTransition.Seconds2 => TimeSpan.FromSeconds(2),
        PresetTransition.Seconds5 => TimeSpan.FromSeconds(5),
        PresetTransition.Seconds10 => TimeSpan.FromSeconds(10),
        _ => throw new ArgumentOutOfRangeException(nameof(transition), transition, null)
    };
}

// Synchronized brightness, chill and focus.
public sealed partial class MainViewModel
{
    /// <summary>
    /// Turning sync on starts the shared slider at the average of the monitors that report a
    /// brightness (50 without any) and takes the relative base from there.
    /// </summary>
    private void ToggleBrightnessSync()
    {
        if (!CanSynchronizeBrightness)
        {
            return;
        }

        IsBrightnessSyncEnabled = !IsBrightnessSyncEnabled;
        // A stale arm does not carry into the new mode.
        syncReady = false;
        if (IsBrightnessSyncEnabled)
        {
            var measured = Monitors.Where(DelegateCache.DelegateFactory.HasBrightnessSupport).Select(monitor => monitor.Brightness).ToArray();
            synchronizedBrightnessValue = measured.Length == 0 ? 50 : measured.Average();
            CaptureRelativeBrightnessBase();
            Raise(nameof(SynchronizedBrightness));
            Raise(nameof(SynchronizedBrightnessCaption));
        }

        SetStatus(Localizer.Get(IsBrightnessSyncEnabled ? "BrightnessSyncEnabledMessage" : "BrightnessSyncDisabledMessage"), true, false);
    }

    /// <summary>
    /// The relative offset counts from here: the shared slider's position and each monitor's own
    /// brightness at this moment.
    /// </summary>
    private void CaptureRelativeBrightnessBase()
    {
        relativeBaseBrightness = (int)Math.Round(SynchronizedBrightness);
        targetBrightnessByMonitor.Clear();
        foreach (var monitor in Monitors.Where(DelegateCache.DelegateFactory.HasBrightnessSupport))
        {
            targetBrightnessByMonitor[monitor.Id] = (uint)Math.Clamp(Math.Round(monitor.Brightness), 0d, 100d);
        }
    }

    /// <summary>
    /// What a monitor gets from the shared slider: the slider value itself, or in relative mode
    /// its own base moved by the slider's offset, within 0–100. With a base of 70 and the slider
    /// moved from 50 to 40, the monitor gets 60.
    /// </summary>
    private uint GetSyncTargetBrightness(MonitorItemViewModel monitor, uint brightness)
    {
        if (!Settings.RelativeBrightnessSync)
        {
            return Math.Min(brightness, 100u);
        }

        var monitorBase = targetBrightnessByMonitor.TryGetValue(monitor.Id, out var captured)
            ? captured
            : (uint)Math.Clamp(Math.Round(monitor.Brightness), 0d, 100d);
        return (uint)Math.Clamp((long)monitorBase + brightness - relativeBaseBrightness, 0L, 100L);
    }

    /// <summary>Pushes the shared slider's value to the monitors and completes when it is written.</summary>
    public Task ApplySynchronizedBrightnessAsync()
    {
        if (IsChillActive)
        {
            return Task.CompletedTask;
        }

        IsApplyingSynchronizedBrightness = true;
        latestBrightnessQueue.Enqueue((uint)Math.Round(SynchronizedBrightness));
        return latestBrightnessQueue.WhenIdle;
    }

    /// <summary>Each monitor as chill sees it: on or off, and whether it takes a brightness.</summary>
    private ChillBrightnessTarget[] CaptureChillBrightnessTargets()
        => Monitors.Select(monitor => new ChillBrightnessTarget(monitor.Id, monitor.IsPowerOn, monitor.SupportsBrightness)).ToArray();

    /// <summary>The snapshots of the targets that can take a brightness now; a layer keeps the keys of the others pending.</summary>
    private IReadOnlyList<MonitorSnapshot> CaptureTargetSnapshots(IReadOnlyCollection<ChillBrightnessTarget> targets)
    {
        var monitorIds = targets.Where(DelegateCache.DelegateFactory.IsPoweredAndAdjustable)
            .Select(DelegateCache.DelegateFactory.ChillTargetMonitorId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return GetMonitorSnapshots().Where(snapshot => monitorIds.Contains(snapshot.Identity.StableId)).ToArray();
    }

    /// <summary>
    /// Runs a chill change as tracked work, so stopping waits for it. It is not refused after the
    /// stop: releasing chill at exit comes after it.
    /// </summary>
    private async Task<T> RunTrackedAsync<T>(Func<Task<T>> change)
    {
        lock (refreshLock)
        {
            pendingRefreshCount++;
        }

        try
        {
            return await change();
        }
        finally
        {
            lock (refreshLock)
            {
                pendingRefreshCount--;
                if (isRefreshQueued && pendingRefreshCount == 0 && retryAttempt == 0)
                {
                    completionSource?.TrySetResult();
                }
            }
        }
    }

    private async Task ToggleChillAsync()
    {
        if (!CanToggleChill)
        {
            return;
        }

        chillTogglePending = true;
        Raise(nameof(CanToggleChill));
        ToggleChillCommand.RaiseCanExecuteChanged();
        try
        {
            if (chillActive)
            {
                await DeactivateChillModeAsync();
            }
            else
            {
                await ActivateChillModeAsync();
            }
        }
        finally
        {
            chillTogglePending = false;
            Raise(nameof(CanToggleChill));
            ToggleChillCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Holds every display that can take it at the chill percentage, each through its own layer.</summary>
    private async Task ActivateChillModeAsync()
    {
        if (chillBrightnessService is null)
        {
            return;
        }

        try
        {
            var context = new ChillActivationContext { Owner = this, targets = CaptureChillBrightnessTargets() };
            var result = await chillBrightnessService.RunActiveLayerOperationAsync(context.targets, context.RunChangeAsync);
            // The service's own flag tells whether any original was captured and chill holds.
            chillActive = chillBrightnessService.IsActive;
            UpdateChillIndicators();
            ApplyChillBrightnessResult(result, true, lastBrightnessValue);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true, false);
            localLog.Error(UiStrings.ChillLogSource(), UiStrings.ChillBrightnessApplyFailed(), ex);
        }
    }

    /// <summary>
    /// After a refresh, displays that hold no chill layer yet (new ones, or ones back from another
    /// PC) are brought to the chill percentage.
    /// </summary>
    private Task<ChillBrightnessChangeResult> ReapplyChillAsync(CancellationToken cancellationToken)
    {
        if (chillBrightnessService is null || stateLayerCoordinator is null || !chillActive || isTopologyDirty)
        {
            return Task.FromResult(new ChillBrightnessChangeResult([]));
        }

        var closure = new ChillBrightnessClosure { Owner = this, CancellationToken = cancellationToken };
        var targets = CaptureChillBrightnessTargets();
        closure.MonitorIds = targets.Select(target => target.MonitorId).Where(closure.IsUnresolvedKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        closure.Targets = targets.Where(closure.IsSelectedMonitor).ToArray();
        return closure.Targets.Length == 0
            ? Task.FromResult(new ChillBrightnessChangeResult([]))
            : chillBrightnessService.RunActiveLayerOperationAsync(closure.Targets, closure.StartChillBrightnessAsync, cancellationToken);
    }

    /// <summary>
    /// Tells the layers which displays a refresh found; a chill layer the coordinator dropped is
    /// forgotten, and a display that left counts as not settled, so chill comes back with it.
    /// </summary>
    private async Task ReconcileLayerTopologyAsync(IReadOnlyList<MonitorSnapshot> snapshots)
    {
        if (stateLayerCoordinator is null)
        {
            return;
        }

        await stateLayerCoordinator.ReconcileTopologyAsync(snapshots, cancellationSource.Token);
        foreach (var entry in monitorStateByKey.Where(entry => stateLayerCoordinator.GetLayer(entry.Value.LayerId) is null).ToArray())
        {
            monitorStateByKey.Remove(entry.Key);
        }

        var present = snapshots.Select(snapshot => snapshot.Identity.StableId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        pendingKeys.RemoveWhere(monitorId => !present.Contains(monitorId) || !monitorStateByKey.ContainsKey(monitorId));
    }

    private void UpdateChillIndicators()
    {
        foreach (var monitor in Monitors)
        {
            monitor.SetChillModeActive(chillActive);
        }

        if (chillActive)
        {
            IsBrightnessSyncEnabled = false;
        }

        Raise(nameof(IsChillActive));
        Raise(nameof(ShowChillControl));
        Raise(nameof(ChillButtonLabel));
        Raise(nameof(ChillLockedLabel));
        Raise(nameof(CanSynchronizeBrightness));
        ToggleBrightnessSyncCommand.RaiseCanExecuteChanged();
        RefreshActiveLayers();
    }

    /// <summary>Reports a chill change on the status line and the chill OSD.</summary>
    private void ApplyChillBrightnessResult(ChillBrightnessChangeResult result, bool active, uint percentage)
    {
        var status = result.FailureCount == 0
            ? PresetApplicationStatus.Success
            : result.AppliedCount > 0 ? PresetApplicationStatus.PartialSuccess : PresetApplicationStatus.Failed;
        SetStatus(
            Localizer.Get(active ? "ChillAppliedStatusFormat" : "ChillReleasedStatusFormat", result.AppliedCount, result.Results.Count),
            true,
            result.FailureCount > 0);
        chillOsdHandler?.Invoke(new ChillOsdNotice(active, percentage, status));
    }

    /// <summary>The displays chill reached now show its percentage and count as settled.</summary>
    private void RecordChillBrightnessResult(ChillBrightnessChangeResult result, uint percentage, string? message)
    {
        foreach (var applied in result.Results.Where(DelegateCache.DelegateFactory.WasApplied))
        {
            Monitors.FirstOrDefault(new MonitorItemIdMatcher { Result = applied }.MatchesItemId)?.ForceBrightnessValue(percentage);
            pendingKeys.Add(applied.MonitorId);
        }

        if (message is not null)
        {
            SetStatus(message, true, false);
        }
    }

    /// <summary>Each display a layer gave back shows the brightness it returned to.</summary>
    private void ApplyDeactivationResult(StateLayerDeactivationResult deactivation)
    {
        foreach (var restored in deactivation.Keys.Where(DelegateCache.DelegateFactory.IsRestorable))
        {
            Monitors.FirstOrDefault(new RestoreKeyMonitorMatcher { RestoreResult = restored }.MatchesDisplayId)?.ForceBrightnessValue((uint)restored.BaselineValue!);
            pendingKeys.Remove(restored.Key.DisplayId);
        }
    }

    private static IEnumerable<MonitorOperationResult> GetDeactivationResults(StateLayerDeactivationResult deactivation)
        => deactivation.Keys.Select(key => new MonitorOperationResult(
            key.Key.DisplayId,
            key.Status switch
            {
                StateLayerRestoreStatus.Succeeded => MonitorOperationStatus.Success,
                StateLayerRestoreStatus.Skipped => MonitorOperationStatus.Skipped,
                _ => MonitorOperationStatus.Failed
            },
            key.Message));

    /// <summary>A key's apply outcome as a monitor result: one already in place counts as skipped, one not written as failed.</summary>
    private static MonitorOperationResult CreateOperationResult(string monitorId, StateLayerApplyStatus status, string? message)
        => new(
            monitorId,
            status switch
            {
                StateLayerApplyStatus.Succeeded => MonitorOperationStatus.Success,
                StateLayerApplyStatus.Skipped or StateLayerApplyStatus.Confirmed => MonitorOperationStatus.Skipped,
                _ => MonitorOperationStatus.Failed
            },
            message ?? Localizer.Get("ChillBrightnessNotApplied"));

    /// <summary>Ends focus when it is on; otherwise dims every display but the given one (or the cursor's).</summary>
    internal Task ToggleFocusAsync(string? monitorId)
        => isFocusActive
            ? FlushBrightnessSyncAsync(true)
            : ApplyFocusBrightnessAsync(monitorId, monitorId is not null);

    /// <summary>Publishes the focus state to the monitor cards, the command and the layer pills.</summary>
    private void RaiseFocusStateChanged()
    {
        foreach (var monitor in Monitors)
        {
            monitor.SetFocusState(isFocusActive, string.Equals(monitor.Id, focusedMonitorId, StringComparison.OrdinalIgnoreCase));
        }

        Raise(nameof(CanToggleFocus));
        ToggleFocusCommand.RaiseCanExecuteChanged();
        RefreshActiveLayers();
    }

    /// <summary>Focus that follows the cursor checks where it is a few times a second.</summary>
    private void OnFocusBrightnessApplied()
    {
        if (!Settings.FocusFollowCursor || isFocusForced || cursorMonitorIdProvider is null)
        {
            return;
        }

        if (refreshTimer is null)
        {
            refreshTimer = new DispatcherTimer { Interval = FocusFollowInterval };
            refreshTimer.Tick += (_, _) => _ = FollowFocusedMonitorAsync(null);
        }

        refreshTimer.Start();
    }

    private void StopFocusFollow() => refreshTimer?.Stop();

    private void RecordFocusBrightnessApplication(bool isActive, string? focusedDisplayName, uint dimPercentage, PresetApplicationStatus status)
        => focusOsdHandler?.Invoke(new FocusOsdNotice(isActive, focusedDisplayName, dimPercentage, status));
}

// Presets and single writes, both serialized through the view model's queue.
public sealed partial class MainViewModel
{
    public Task ApplyPresetAsync(Preset preset, WriteOrigin origin = WriteOrigin.User)
        => ApplyPresetWithResultAsync(preset, origin);

    public async Task ApplyPresetByIdAsync(Guid presetId, WriteOrigin origin = WriteOrigin.User)
    {
        var preset = Settings.Presets.FirstOrDefault(new PresetIdMatcher { PresetId = presetId }.MatchesPresetId);
        if (preset is not null)
        {
            await ApplyPresetAsync(preset, origin);
        }
    }

    /// <summary>
    /// Runs on the UI dispatcher. A request still waiting in the queue is replaced by a newer one,
    /// and the layers hear of the apply only from the request that ran.
    /// </summary>
    internal Task<PresetApplicationResult> ApplyPresetWithResultAsync(Preset preset, WriteOrigin origin)
    {
        var closure = new PresetApplyClosure { Owner = this, Preset = preset, Origin = origin, State = new object() };
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.InvokeAsync(closure.ApplyPresetWithResultAsync).Task.Unwrap();
        }

        return NotifyPresetAppliedAsync(debounceGate.Enqueue<PresetApplyOutcome>(closure.ApplyPresetWithContextAsync), closure.State);
    }

    /// <summary>An apply stopped before any monitor was touched: its outcome, with the reasons on the status line.</summary>
    private PresetApplyOutcome Persist(Preset preset, IReadOnlyList<MonitorOperationResult> results, object requestToken)
    {
        var result = BuildApplyResult(preset.Id, results, [], null);
        var summary = string.Join("; ", results.Where(DelegateCache.DelegateFactory.IsFailure).Take(2).Select(DelegateCache.DelegateFactory.GetMessage));
        SetStatus(AppLocalization.Localizer.Format("StatusPresetApplyFailedFormat", preset.Name, summary), true, result.Status != PresetApplicationStatus.Success);
        foreach (var failure in results.Where(DelegateCache.DelegateFactory.IsFailure))
        {
            localLog.Error(LogEvents.PresetApplyStart, $"preset={preset.Name}; monitor={failure.MonitorId}; {failure.Message}", failure.Exception);
        }

        return new PresetApplyOutcome(result, null, requestToken);
    }

    private static MonitorOperationResult CreateTopologyObservationFailure(string monitorId)
        => new(monitorId, MonitorOperationStatus.Failed, Localizer.Get("Tools.Topology.Ipc.Missing"));

    /// <summary>
    /// The keys the preset will write, the last write of each key only, with the journal's entry
    /// from before the apply; null without a journal.
    /// </summary>
    private MonitorKeyEntry[]? CaptureAppliedKeys(Preset preset, IReadOnlyList<MonitorSnapshot> monitors)
    {
        if (writeJournal is null)
        {
            return null;
        }

        var writes = presetKeyResolver.Resolve(preset, monitors).ResolvedWrites
            .Select(DelegateCache.DelegateFactory.PairWriteWithIndex)
            .ToArray();
        var matcher = new WriteKeyMatcher
        {
            Owner = this,
            keyCounts = writes.GroupBy(item => item.Item1.Key).ToDictionary(group => group.Key, group => group.Max(item => item.Item2))
        };
        return writes.Where(matcher.HasMatchingCount).Select(matcher.CreateEntry).ToArray();
    }

    /// <summary>The only way the state layers write: onto the UI thread, then queued behind the other writes.</summary>
    internal Task<MonitorOperationResult> WriteMonitorValue(
        WriteKey key,
        object? value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context = null,
        CancellationToken cancellationToken = default)
        => QueueMonitorWriteAsync(key, value, transition, origin, context, cancellationToken, false);

    /// <summary>
    /// The queue runs the write later on its own flow, so the chill write authorization of the
    /// caller is captured here and entered again around the write.
    /// </summary>
    private Task<MonitorOperationResult> QueueMonitorWriteAsync(
        WriteKey key,
        object? value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context,
        CancellationToken cancellationToken,
        bool isForced)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            var closure = new WriteKeyTransitionClosure
            {
                Owner = this, WriteKey = key, State = value!, Transition = transition, Origin = origin,
                WriteContext = context!, CancellationToken = cancellationToken, IsForced = isForced
            };
            return dispatcher.InvokeAsync(closure.ApplyTransitionAsync).Task.Unwrap();
        }

        var runner = new TransitionRunner
        {
            Owner = this, WriteKey = key, State = value!, Transition = transition, Origin = origin,
            WriteContext = context!, CancellationToken = cancellationToken, IsForced = isForced
        };
        var scope = new CoordinatorWriteScope<MonitorOperationResult>
        {
            Coordinator = chillBrightnessService!,
            IsWriteAuthorized = chillBrightnessService?.CaptureCoordinatorWriteAuthorization() ?? false,
            Factory = runner.RunTransitionAsync
        };
        return debounceGate.Enqueue(scope.RunAuthorizedAsync);
    }

    /// <summary>One write under its origin, followed by the configured pause between monitor commands.</summary>
    private async Task<MonitorOperationResult> WriteMonitorValueAsync(
        WriteKey key,
        object? value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context,
        CancellationToken cancellationToken,
        bool isForced)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (WriteOriginContext.Push(origin))
        {
            var result = await SetWriteValueCoreAsync(key, value, cancellationToken, transition, isForced, context);
            // The pause runs after every write, even a failed one, and ignores cancellation.
            if (Settings.CommandDelayMilliseconds > 0)
            {
                await delayAsync(TimeSpan.FromMilliseconds(Settings.CommandDelayMilliseconds), CancellationToken.None);
            }

            return result;
        }
    }

    /// <summary>An apply the user started shows on the preset OSD.</summary>
    private void RememberAppliedPreset(Preset preset, PresetApplicationResult result)
    {
        var failures = result.Results.Count(DelegateCache.DelegateFactory.IsFailure)
            + result.WindowPlacementResults.Count(placement => placement.Status == WindowPlacementResultStatus.Partial);
        presetOsdHandler?.Invoke(new PresetOsdNotice(
            preset.Name,
            result.Status,
            preset.Color,
            failures == 0 ? null : Localizer.Get("PresetOsdFailureCountFormat", failures)));
    }
}
