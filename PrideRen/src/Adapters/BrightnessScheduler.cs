/*
 * Drives automatic brightness for DDC-capable monitors on a 5-second poll. On each tick it chooses
 * between three cases, in order of precedence: an idle dimming layer, a global time-window
 * schedule and per-monitor schedules. Each case is pushed as a layer through the
 * StateLayerCoordinator under a fresh Guid, and the class keeps its own records of the layers it
 * owns and the indicators it has reported. One SemaphoreSlim serializes ticks, the startup
 * restore, StopAsync and ResumeAsync, so the layer records change only while holding it. StopAsync
 * must abandon every owned layer successfully before ResumeAsync will let ticks run again.
 */
using App.Desktop;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using StringTables;

namespace Adapters;

internal sealed class BrightnessScheduler : IDisposable
{
    private readonly AppSettings settings;
    private readonly IMonitorControlService monitorControl;
    private readonly Func<IReadOnlyList<MonitorGroup>> getMonitors;
    private readonly Func<Task> notifyChangedAsync;
    private readonly ILocalLog log;
    private readonly StateLayerCoordinator stateLayers;
    private readonly Func<IReadOnlyList<MonitorSnapshot>> getSnapshots;
    /// <summary>
    /// Receives a monitor id with the indicator to show, or null to clear it; every indicator
    /// change in this class is reported through it.
    /// </summary>
    private readonly Action<string, AutomationIndicator?>? onScheduleStateChanged;
    /// <summary>
    /// The four optional probes override the system probes (IdleTimeProbe, ForegroundActivityProbe,
    /// the local clock) when supplied; a null probe falls back to the real one on every tick.
    /// </summary>
    private readonly Func<TimeSpan>? idleTime;
    private readonly Func<bool>? fullScreenActive;
    private readonly Func<bool>? mediaActive;
    private readonly Func<TimeOnly>? currentTime;
    /// <summary>
    /// Optional override used by StopAsync in place of stateLayers.AbandonAsync.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<StateLayerSnapshot?>>? abandonLayer;

    /// <summary>
    /// Cancelled only by Dispose; it ends the tick loop and any gate wait made with its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Single-slot gate; every path that touches the layer records below holds it.
    /// </summary>
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Per-monitor schedule layers keyed by stable display id, compared case-insensitively like
    /// every id lookup in this class.
    /// </summary>
    private readonly Dictionary<string, ScheduledKeyLayer> monitorLayers;
    /// <summary>
    /// Idle layers stay here after idle ends until every key they hold has been restored, so a list
    /// can hold one active token plus older inactive ones.
    /// </summary>
    private readonly List<LayerToken> idleLayers;

    /// <summary>
    /// Non-null from the moment a global schedule starts until it ends, even if activation failed.
    /// </summary>
    private GlobalScheduleSession? globalLayer;
    /// <summary>
    /// Volatile because RefreshAsync and StopAsync read or write it before taking the gate.
    /// </summary>
    private volatile bool suspended;
    /// <summary>
    /// Cleared at the start of StopAsync and set again only when every layer was abandoned;
    /// ResumeAsync refuses while it is false.
    /// </summary>
    private bool canResume;
    private volatile bool disposed;

    public BrightnessScheduler(
        AppSettings settings,
        IMonitorControlService monitorControl,
        Func<IReadOnlyList<MonitorGroup>> getMonitors,
        Func<Task> notifyChangedAsync,
        ILocalLog log,
        StateLayerCoordinator stateLayers,
        Func<IReadOnlyList<MonitorSnapshot>> getSnapshots,
        Action<string, AutomationIndicator?>? onScheduleStateChanged = null,
        Func<TimeSpan>? idleTime = null,
        Func<bool>? fullScreenActive = null,
        Func<bool>? mediaActive = null,
        Func<TimeOnly>? currentTime = null,
        bool starting = false,
        Func<Guid, CancellationToken, Task<StateLayerSnapshot?>>? abandonLayer = null)
    {
        this.settings = settings;
        this.monitorControl = monitorControl;
        this.getMonitors = getMonitors;
        this.notifyChangedAsync = notifyChangedAsync;
        this.log = log;
        this.stateLayers = stateLayers;
        this.getSnapshots = getSnapshots;
        this.onScheduleStateChanged = onScheduleStateChanged;
        this.idleTime = idleTime;
        this.fullScreenActive = fullScreenActive;
        this.mediaActive = mediaActive;
        this.currentTime = currentTime;
        this.abandonLayer = abandonLayer;

        lifetime = new CancellationTokenSource();
        gate = new SemaphoreSlim(1, 1);
        monitorLayers = new Dictionary<string, ScheduledKeyLayer>(StringComparer.OrdinalIgnoreCase);
        idleLayers = [];
        // With starting true, ticks do nothing until ResumeAsync clears the flag.
        suspended = starting;
        canResume = true;
    }

    /// <summary>구간 폴링을 개인 수명 토큰으로 시작한다.</summary>
    public Task StartAsync() => RunTickLoopAsync(lifetime.Token);

    public async Task RestoreBrightnessAsync()
    {
        // Takes the gate so the restore cannot interleave with a tick that is pushing layers onto
        // the same displays.
        await gate.WaitAsync(lifetime.Token).ConfigureAwait(false);

        try
        {
            // This check does not look at suspended, so a restore still runs while ticks are held
            // back.
            if (disposed || !settings.RestoreBrightnessAtStartup)
            {
                return;
            }

            var restoredAny = false;
            var displays = getMonitors().Where(channel => channel.HasDdc);

            foreach (var display in displays)
            {
                // Only monitors with a saved profile holding a LastKnownBrightness are restored;
                // the others are skipped silently.
                if (FindMonitorProfile(display.StableId())?.LastKnownBrightness is not { } brightness)
                {
                    continue;
                }

                // Writes the monitor directly rather than through a state layer, so nothing here
                // is later deactivated or abandoned.
                var result = await SetBrightnessAsync(
                    display.StableId(),
                    brightness,
                    lifetime.Token);

                if (result.Status == MonitorOperationStatus.Success)
                {
                    restoredAny = true;
                    continue;
                }

                log.Error(
                    StringTable.LoadString3862(),
                    StringTable.LoadString3863() + display.Name + StringTable.LoadString3864() + result.Message,
                    result.Exception);
            }

            // Listeners are notified once, and only when at least one monitor was actually
            // restored.
            if (restoredAny)
            {
                await notifyChangedAsync();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task RunTickLoopAsync(CancellationToken token)
    {
        // The first refresh runs at once and the following ones run on 5-second ticks; a slow
        // refresh delays the next tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));

        try
        {
            await RefreshAsync(token);

            while (await timer.WaitForNextTickAsync(token))
            {
                await RefreshAsync(token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than cancellation ends the loop after logging, and no further
            // ticks run.
            log.Error(StringTable.LoadString3862(), StringTable.LoadString3884(), exception);
        }
    }

    internal async Task RefreshAsync(CancellationToken token)
    {
        // The flags are checked before and again after waiting on the gate, because StopAsync or
        // Dispose may set them while this call waits.
        if (disposed || suspended)
        {
            return;
        }

        await gate.WaitAsync(token).ConfigureAwait(false);

        try
        {
            if (disposed || suspended)
            {
                return;
            }

            await ReconcileAsync(token).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ReconcileAsync(CancellationToken token)
    {
        // Only DDC-capable monitors take part; snapshots are read once and shared by every step of
        // this tick.
        var displays = getMonitors().Where(channel => channel.HasDdc).ToArray();
        var snapshots = getSnapshots();

        // The coordinator's topology is brought up to date first, so layer activations below see
        // the current set of monitors.
        await stateLayers.ReconcileTopologyAsync(snapshots, token);

        var currentIdleTime = idleTime?.Invoke() ?? IdleTimeProbe.GetIdleTime();
        // Full-screen or media activity is probed only when the matching setting counts it as
        // activity; otherwise it counts as false.
        var isFullScreen = settings.IdleFullscreenIsActivity && (fullScreenActive?.Invoke() ?? ForegroundActivityProbe.IsFullScreenActive());
        var isMediaPlaying = settings.IdleMediaIsActivity && (mediaActive?.Invoke() ?? ForegroundActivityProbe.IsMediaPlaying());

        var idle = GlobalIdleBrightnessState.Evaluate(
            settings,
            currentIdleTime,
            isFullScreen,
            isMediaPlaying);

        // A transition is detected by comparing the idle verdict with whether any idle token is
        // still active, not with whether the list is empty.
        var stateChanged = idle != idleLayers.Any(layer => layer.IsActive());

        if (stateChanged)
        {
            if (idle)
            {
                await ActivateIdleAsync(displays, snapshots, token);
            }
            else
            {
                // Returning from idle marks the tokens inactive and starts restoring; tokens whose
                // keys are still pending stay in the list.
                await ClearIdleLayersAsync(displays, snapshots, token);
            }

            await notifyChangedAsync();
        }

        // While idle, both schedule stages are skipped for this tick, so idle dimming overrides
        // every schedule.
        if (idle)
        {
            return;
        }

        // Idle tokens left over from an earlier transition get another restore attempt on each
        // non-idle tick until their pending keys drain.
        if (!stateChanged && idleLayers.Count > 0)
        {
            await DeactivatePendingIdleAsync(displays, snapshots, token);
            await notifyChangedAsync();
        }

        var now = currentTime?.Invoke() ?? TimeOnly.FromDateTime(DateTime.Now);

        // The window is resolved on every tick, so a solar window follows the current date.
        var globalWindow = ResolveWindow(settings.GlobalScheduleUseSolar, settings.GlobalScheduleStart, settings.GlobalScheduleEnd,
            settings.GlobalScheduleStartOffsetMinutes, settings.GlobalScheduleEndOffsetMinutes);

        // The global schedule applies only when it is enabled, not paused, and now falls inside a
        // resolvable window. When it applies, the per-monitor schedules are not touched on this
        // tick.
        if (settings is { GlobalScheduleEnabled: true, GlobalSchedulePaused: false } && IsWithin(now, globalWindow))
        {
            if (globalLayer is null)
            {
                // The window cannot be null here, because IsWithin returns false for a null
                // window.
                await ApplyGlobalScheduleAsync(globalWindow!.Value.End, displays, snapshots, token);
            }
            else if (UpdateIndicators(displays))
            {
                await notifyChangedAsync();
            }

            return;
        }

        if (globalLayer is not null)
        {
            // After the global window closes, the per-monitor schedules below are evaluated on the
            // same tick.
            await EndGlobalScheduleAsync(token);
        }

        await ApplyMonitorSchedulesAsync(
            now,
            displays,
            snapshots,
            token);
    }

    public async Task StopAsync()
    {
        if (disposed)
        {
            return;
        }

        // Both flags are set before waiting on the gate, so a queued tick skips its work and a
        // queued ResumeAsync logs and returns.
        suspended = true;
        canResume = false;

        // Waits without a token, so stopping still works after the lifetime token has been
        // cancelled.
        await gate.WaitAsync().ConfigureAwait(false);

        try
        {
            if (disposed)
            {
                return;
            }

            IEnumerable<Guid> globalIds = globalLayer != null ? [globalLayer.GetLayerId()] : [];

            // Gathers every layer id the scheduler owns, including idle layers that are only
            // waiting for a restore.
            var ownerIds = globalIds
                .Concat(monitorLayers.Values.Select(layer => layer.GetLayerId()))
                .Concat(idleLayers.Select(layer => layer.GetLayerId()))
                .Distinct()
                .ToArray();

            var failed = false;

            foreach (var ownerId in ownerIds)
            {
                try
                {
                    // Uses CancellationToken.None so each abandon runs to completion; one failure
                    // does not stop the others from being attempted.
                    await (abandonLayer?.Invoke(ownerId, CancellationToken.None)
                           ?? stateLayers.AbandonAsync(ownerId, CancellationToken.None)).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failed = true;
                    log.Error(
                        StringTable.LoadString3862(),
                        $"{StringTable.LoadString3885()}{ownerId}{StringTable.LoadString3886()}",
                        exception);
                }
            }

            // Indicators are cleared even when an abandon failed.
            ClearIndicators();

            if (failed)
            {
                log.Error(
                    StringTable.LoadString3862(),
                    StringTable.LoadString3887(),
                    null);

                // On failure the layer records are kept and canResume stays false, so ResumeAsync
                // refuses and a later StopAsync retries the same ids.
                throw new InvalidOperationException(
                    StringTable.LoadString3888());
            }

            globalLayer = null;
            monitorLayers.Clear();
            idleLayers.Clear();
            canResume = true;

            log.Information(
                StringTable.LoadString3862(),
                $"{StringTable.LoadString3889()}{ownerIds.Length}{StringTable.LoadString3890()}");
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ResumeAsync()
    {
        if (disposed)
        {
            return;
        }

        await gate.WaitAsync().ConfigureAwait(false);

        try
        {
            // Resuming a scheduler that is not suspended does nothing.
            if (disposed || !suspended)
            {
                return;
            }

            if (!canResume)
            {
                log.Error(StringTable.LoadString3862(), StringTable.LoadString3880(), null);
                return;
            }

            suspended = false;
            // Reconciles at once instead of waiting for the next 5-second tick; the call runs
            // under the gate already held here.
            await ReconcileAsync(lifetime.Token).ConfigureAwait(false);
            log.Information(StringTable.LoadString3862(), StringTable.LoadString3881());
        }
        finally
        {
            gate.Release();
        }
    }

    private void ClearIndicators()
    {
        // Collects the monitors that currently show a global or a per-monitor indicator, so each
        // gets exactly one null indicator.
        IEnumerable<string> monitorIds = globalLayer?.GetKeys() ?? Enumerable.Empty<string>();

        foreach (var monitorId in monitorIds.Concat(monitorLayers.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            onScheduleStateChanged?.Invoke(monitorId, null);
        }

        // Resets the recorded state to "nothing shown", so a later UpdateIndicators compares
        // against an empty slate.
        globalLayer?.GetKeys().Clear();

        foreach (var layer in monitorLayers.Values)
        {
            layer.SetApplied(false);
        }
    }

    private async Task ApplyGlobalScheduleAsync(
        string endTime,
        IReadOnlyList<MonitorGroup> displays,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken token)
    {
        // The session is stored before activation, so a failed activation is not retried every
        // tick; the next ticks only resync indicators.
        var session = new GlobalScheduleSession(Guid.NewGuid(), endTime);
        globalLayer = session;

        // With no DDC displays no layer is activated, but the session still exists until the
        // window closes.
        var displayIds = displays.Select(monitor => monitor.StableId()).ToArray();

        if (displayIds.Length > 0)
        {
            try
            {
                var preset = new Preset
                {
                    Name = StringTable.LoadString3865(),
                    Assignments =
                    [
                        new BrightnessAssignment
                        {
                            Target = new DisplaysTarget
                            {
                                DisplayIds = displayIds
                            },
                            Percentage = settings.GlobalScheduledBrightness
                        }
                    ]
                };

                // A single assignment covers every current display at GlobalScheduledBrightness,
                // under the GlobalSchedule priority.
                var result = await stateLayers.ActivateAsync(
                    session.GetLayerId(),
                    StateLayerPriority.GlobalSchedule,
                    preset,
                    snapshots,
                    token);

                foreach (var display in displays)
                {
                    var keyResult = result.Keys.SingleOrDefault(key =>
                        key.Key?.Kind == SettingKind.Brightness &&
                        string.Equals(key.Key.DisplayId, display.StableId(), StringComparison.OrdinalIgnoreCase));

                    // A display missing from the result, or not controlled by the layer, is
                    // logged; the schedule stays active for the other displays.
                    if (keyResult is null || !keyResult.IsControlled)
                    {
                        log.Error(
                            StringTable.LoadString3862(),
                            StringTable.LoadString3866() + display.Name + StringTable.LoadString3864() + (keyResult?.Message ?? StringTable.LoadString3867()),
                            null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates, and globalLayer stays set to this session.
                throw;
            }
            catch (Exception exception)
            {
                log.Error(StringTable.LoadString3862(), StringTable.LoadString3868() + exception.Message, exception);
            }
        }

        UpdateIndicators(displays);
        await notifyChangedAsync();
    }

    /// <summary>
    /// Recomputes the indicator for each relevant monitor from the coordinator's live key states
    /// and returns true only if one changed.
    /// </summary>
    private bool UpdateIndicators(IReadOnlyList<MonitorGroup> displays)
    {
        var session = globalLayer;

        IReadOnlyList<StateLayerKeyState> globalKeys = session != null
            ? stateLayers.GetLayer(session.GetLayerId())?.Keys ?? []
            : [];

        // A monitor counts as globally scheduled only while the global layer's brightness key for
        // it is effective.
        var globalDisplayIds = globalKeys
            .Where(key => key.Key.Kind == SettingKind.Brightness && IsEffective(key))
            .Select(key => key.Key.DisplayId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The candidates include monitors that previously had an indicator, so one whose state
        // lapsed, or that disconnected, gets its indicator cleared.
        var monitorIds = globalDisplayIds
            .Concat(session?.GetKeys() ?? Enumerable.Empty<string>())
            .Concat(monitorLayers.Keys)
            .Concat(displays.Select(monitor => monitor.StableId()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var changed = false;

        foreach (var monitorId in monitorIds)
        {
            var globalActive = globalDisplayIds.Contains(monitorId);
            var monitorLayer = monitorLayers.GetValueOrDefault(monitorId);
            // The global schedule hides per-monitor indicators; a monitor with both effective
            // shows only the global one, and its monitor layer is marked not applied.
            var monitorActive = !globalActive &&
                                monitorLayer != null &&
                                IsEffective(FindMonitorKey(monitorLayer.GetLayerId(), monitorId));

            // Skips the monitor when both recorded flags already match the live state, so
            // unchanged monitors raise no callback.
            if (globalActive == (session?.GetKeys().Contains(monitorId) ?? false) &&
                monitorActive == (monitorLayer?.IsApplied() ?? false))
            {
                continue;
            }

            if (session != null)
            {
                if (globalActive)
                {
                    session.GetKeys().Add(monitorId);
                }
                else
                {
                    session.GetKeys().Remove(monitorId);
                }
            }

            monitorLayer?.SetApplied(monitorActive);

            // A global indicator carries the session end time. A per-monitor indicator carries the
            // string that the monitor layer was built with, which is the schedule window end.
            onScheduleStateChanged?.Invoke(
                monitorId,
                globalActive
                    ? new AutomationIndicator(true, session!.GetEndTime())
                    : monitorActive
                        ? new AutomationIndicator(false, monitorLayer!.GetDisplayId())
                        : null);

            changed = true;
        }

        return changed;
    }

    private StateLayerKeyState? FindMonitorKey(Guid layerId, string monitorId)
    {
        var layer = stateLayers.GetLayer(layerId);

        if (layer is null)
        {
            return null;
        }

        // SingleOrDefault throws if the layer holds more than one brightness key for the same
        // display.
        return layer.Keys.SingleOrDefault(key =>
            key.Key.Kind == SettingKind.Brightness &&
            string.Equals(key.Key.DisplayId, monitorId, StringComparison.OrdinalIgnoreCase));
    }

    private async Task EndGlobalScheduleAsync(CancellationToken token)
    {
        // The session is cleared before deactivation, so the next tick does not try to end it
        // again even if deactivation throws.
        var session = globalLayer!;
        globalLayer = null;

        try
        {
            await stateLayers.DeactivateAsync(session.GetLayerId(), token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            log.Error(StringTable.LoadString3862(), StringTable.LoadString3878() + exception.Message, exception);
        }

        // Clears the indicator only for monitors recorded as globally shown; per-monitor
        // indicators that were hidden come back on the same tick in ApplyMonitorSchedulesAsync.
        foreach (var monitorId in session.GetKeys())
        {
            onScheduleStateChanged?.Invoke(monitorId, null);
        }

        await notifyChangedAsync();
    }

    private async Task ApplyMonitorSchedulesAsync(
        TimeOnly now,
        IReadOnlyList<MonitorGroup> displays,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken token)
    {
        // ToDictionary throws if two displays share a stable id, comparing case-insensitively.
        var monitorsById = displays
            .ToDictionary(monitor => monitor.StableId(), StringComparer.OrdinalIgnoreCase);

        // Monitors that still own a layer but are no longer listed are included, so their layers
        // are reconsidered.
        var monitorIds = monitorsById.Keys
            .Concat(monitorLayers.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var monitorId in monitorIds)
        {
            var profile = FindMonitorProfile(monitorId);

            // A monitor without a profile, or with an unresolvable window, never applies and loses
            // any layer it had.
            var window = profile is null ? null : ResolveWindow(profile.ScheduleUseSolar, profile.ScheduleStart, profile.ScheduleEnd,
                profile.ScheduleStartOffsetMinutes, profile.ScheduleEndOffsetMinutes);
            var shouldApply = profile is { ScheduleEnabled: true, SchedulePaused: false } &&
                              IsWithin(now, window);

            // A layer is started only for a connected monitor that has none yet. An in-window
            // monitor that disconnected keeps its layer and goes to the third branch.
            if (shouldApply &&
                monitorsById.TryGetValue(monitorId, out var monitor) &&
                !monitorLayers.ContainsKey(monitorId))
            {
                var layer = new ScheduledKeyLayer(
                    Guid.NewGuid(),
                    window!.Value.End);

                // Recorded before activation, so a failed activation is not repeated every tick.
                monitorLayers.Add(monitorId, layer);

                try
                {
                    var preset = new Preset
                    {
                        Name = StringTable.LoadString3875() + monitorId,
                        Assignments =
                        [
                            new BrightnessAssignment
                            {
                                Target = new DisplaysTarget
                                {
                                    DisplayIds = [monitorId]
                                },
                                Percentage = profile!.ScheduledBrightness
                            }
                        ]
                    };

                    // Uses the SystemBaseline priority, below the GlobalSchedule priority used for
                    // the global schedule.
                    var result = await stateLayers.ActivateAsync(
                        layer.GetLayerId(),
                        StateLayerPriority.SystemBaseline,
                        preset,
                        snapshots,
                        token);

                    var keyResult = result.Keys.SingleOrDefault(key =>
                        key.Key?.Kind == SettingKind.Brightness &&
                        string.Equals(key.Key.DisplayId, monitorId, StringComparison.OrdinalIgnoreCase));

                    // A controlled key that is not yet Applied or Confirmed is neither shown nor
                    // logged; the third branch shows its indicator once it becomes effective.
                    if (IsEffective(keyResult))
                    {
                        layer.SetApplied(true);
                        onScheduleStateChanged?.Invoke(
                            monitorId,
                            new AutomationIndicator(false, layer.GetDisplayId()));
                    }
                    else if (keyResult is null || !keyResult.IsControlled)
                    {
                        log.Error(
                            StringTable.LoadString3862(),
                            StringTable.LoadString3876() + monitor.Name + StringTable.LoadString3864() + (keyResult?.Message ?? StringTable.LoadString3867()),
                            null);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    log.Error(
                        StringTable.LoadString3862(),
                        StringTable.LoadString3876() + monitor.Name + StringTable.LoadString3864() + exception.Message,
                        exception);
                }

                await notifyChangedAsync();
            }
            else if (!shouldApply && monitorLayers.Remove(monitorId, out var removedLayer))
            {
                try
                {
                    await stateLayers.DeactivateAsync(removedLayer.GetLayerId(), token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    log.Error(
                        StringTable.LoadString3862(),
                        StringTable.LoadString3877() + monitorId + StringTable.LoadString3864() + exception.Message,
                        exception);
                }

                onScheduleStateChanged?.Invoke(monitorId, null);
                await notifyChangedAsync();
            }
            else if (shouldApply && monitorLayers.TryGetValue(monitorId, out var activeLayer))
            {
                var actualKey = stateLayers.GetLayer(activeLayer.GetLayerId())?.Keys.SingleOrDefault(key =>
                    key.Key.Kind == SettingKind.Brightness &&
                    string.Equals(key.Key.DisplayId, monitorId, StringComparison.OrdinalIgnoreCase));

                var isEffective = IsEffective(actualKey);

                if (isEffective != activeLayer.IsApplied())
                {
                    activeLayer.SetApplied(isEffective);
                    onScheduleStateChanged?.Invoke(
                        monitorId,
                        isEffective
                            ? new AutomationIndicator(false, activeLayer.GetDisplayId())
                            : null);

                    await notifyChangedAsync();
                }
            }
        }
    }

    private static bool IsEffective(StateLayerActivationKeyResult? result)
    {
        // An activation result counts only when the layer controls the key and the write was
        // Applied or Confirmed.
        return result is { IsControlled: true } &&
               result.ApplyStatus is StateLayerApplyStatus.Applied or StateLayerApplyStatus.Confirmed;
    }

    private static bool IsEffective(StateLayerKeyState? state)
    {
        // A live key state also needs its own IsEffective flag, besides control and an Applied or
        // Confirmed status.
        return state is { IsEffective: true, IsControlled: true } &&
               state.ApplyStatus is StateLayerApplyStatus.Applied or StateLayerApplyStatus.Confirmed;
    }

    private async Task ActivateIdleAsync(
        IReadOnlyList<MonitorGroup> displays,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken token)
    {
        // Displays still held by older idle layers that are waiting to restore are left out of the
        // new layer, so no display is dimmed twice.
        var retainedKeys = GetRetainedKeys();
        var displayIds = new List<string>();

        foreach (var display in displays)
        {
            if (retainedKeys.Contains(display.StableId()))
            {
                continue;
            }

            // IdleDimmingGuard decides for each remaining display, using its profile and the
            // monitor control service, whether it may be dimmed.
            if (await IdleDimmingGuard.ShouldDimAsync(
                    FindMonitorProfile(display.StableId()),
                    display,
                    monitorControl,
                    log,
                    token))
            {
                displayIds.Add(display.StableId());
            }
        }

        // The token is added even when no display qualifies. The active token makes later idle
        // ticks see no change, so activation runs once for each idle period.
        var layer = new LayerToken(Guid.NewGuid());
        idleLayers.Add(layer);

        var controlledCount = 0;

        if (displayIds.Count > 0)
        {
            try
            {
                var preset = new Preset
                {
                    Name = StringTable.LoadString3869(),
                    Assignments =
                    [
                        new BrightnessAssignment
                        {
                            Target = new DisplaysTarget
                            {
                                DisplayIds = displayIds.ToArray()
                            },
                            Percentage = settings.IdleBrightness
                        }
                    ]
                };

                // Uses the Idle priority with topology retention set to Retain; this activation
                // also takes a snapshot list, as the schedule activations do.
                var result = await stateLayers.ActivateAsync(
                    layer.GetLayerId(),
                    StateLayerPriority.Idle,
                    StateLayerTopologyRetention.Retain,
                    preset,
                    snapshots,
                    token);

                foreach (var display in displays.Where(candidate =>
                             displayIds.Contains(candidate.StableId(), StringComparer.OrdinalIgnoreCase)))
                {
                    var keyResult = result.Keys.SingleOrDefault(key =>
                        key.Key?.Kind == SettingKind.Brightness &&
                        string.Equals(key.Key.DisplayId, display.StableId(), StringComparison.OrdinalIgnoreCase));

                    // Only controlled keys are counted for the log line; the others are logged
                    // with the layer's message or a default text.
                    if (keyResult is not null && keyResult.IsControlled)
                    {
                        controlledCount++;
                    }
                    else
                    {
                        log.Error(
                            StringTable.LoadString3862(),
                            StringTable.LoadString3870() + display.Name + StringTable.LoadString3864() + (keyResult?.Message ?? StringTable.LoadString3867()),
                            null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                log.Error(StringTable.LoadString3862(), StringTable.LoadString3871() + exception.Message, exception);
            }
        }

        // The change result is ignored here because ReconcileAsync notifies after every
        // transition.
        UpdateIndicators(displays);

        log.Information(
            StringTable.LoadString3862(),
            $"{StringTable.LoadString3872()}{settings.IdleBrightness}{StringTable.LoadString3873()}{controlledCount}{StringTable.LoadString3874()}");
    }

    private async Task ClearIdleLayersAsync(
        IReadOnlyList<MonitorGroup> displays,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken token)
    {
        // Marking the tokens inactive first means the next tick sees no active idle token, even if
        // some keys still fail to restore.
        foreach (var layer in idleLayers)
        {
            layer.SetActive(false);
        }

        await DeactivatePendingIdleAsync(displays, snapshots, token);

        log.Information(StringTable.LoadString3862(), StringTable.LoadString3879());
    }

    private async Task DeactivatePendingIdleAsync(
        IReadOnlyList<MonitorGroup> displays,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken token)
    {
        // Maps display ids to names only for log messages; an id without a match is logged as
        // itself.
        var monitorNames = displays.ToDictionary(
            monitor => monitor.StableId(),
            monitor => monitor.Name,
            StringComparer.OrdinalIgnoreCase);

        // Iterates over a copy because finished tokens are removed from the list inside the loop.
        foreach (var layer in idleLayers.ToArray())
        {
            try
            {
                // Keys whose restore failed stay held by the layer and are reported in
                // PendingKeys.
                var result = await stateLayers.DeactivateRetainingFailedRestoresAsync(
                    layer.GetLayerId(),
                    snapshots,
                    token);

                foreach (var failedKey in result.Keys.Where(key => key.Status == StateLayerRestoreStatus.Failed))
                {
                    log.Error(
                        StringTable.LoadString3862(),
                        StringTable.LoadString3882() +
                        monitorNames.GetValueOrDefault(failedKey.Key.DisplayId, failedKey.Key.DisplayId) +
                        StringTable.LoadString3864() +
                        failedKey.Message,
                        null);
                }

                // Removes the token only once nothing is pending; otherwise ReconcileAsync retries
                // it on each later non-idle tick.
                if (result.PendingKeys.Count == 0)
                {
                    idleLayers.Remove(layer);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                log.Error(StringTable.LoadString3862(), StringTable.LoadString3883() + exception.Message, exception);
            }
        }
    }

    /// <summary>
    /// Reads the brightness display ids that every tracked idle layer currently holds; a layer
    /// unknown to the coordinator contributes nothing.
    /// </summary>
    private HashSet<string> GetRetainedKeys()
    {
        return idleLayers
            .SelectMany(GetLayerKeys)
            .Where(key => key.Key.Kind == SettingKind.Brightness)
            .Select(key => key.Key.DisplayId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private MonitorProfile? FindMonitorProfile(string displayId)
    {
        // Returns the first profile whose StableId matches case-insensitively, or null when there
        // is none.
        return settings.Monitors.FirstOrDefault(monitor =>
            string.Equals(monitor.StableId, displayId, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<MonitorOperationResult> SetBrightnessAsync(
        string displayId,
        uint percentage,
        CancellationToken cancellationToken)
    {
        // Tags the write with the automation origin for the duration of this call only;
        // disposing the scope restores the previous origin.
        using var _ = WriteOriginContext.Push(WriteOrigin.Automation);
        return await monitorControl.SetBrightnessAsync(displayId, percentage, cancellationToken);
    }

    /// <summary>
    /// With solar timing the window is tonight's sunset to sunrise at the saved location, shifted
    /// by the offsets, as the automation editor shows it; null when it cannot be resolved.
    /// </summary>
    private (string Start, string End)? ResolveWindow(bool useSolar, string start, string end, int startOffset, int endOffset) =>
        useSolar
            ? SolarTimeCalculator.ResolveNightWindow(DateOnly.FromDateTime(DateTime.Now), settings.SolarLatitude,
                settings.SolarLongitude, TimeZoneInfo.Local, startOffset, endOffset)
            : (start, end);

    /// <summary>
    /// A null window, from failed solar resolution, is never "within".
    /// </summary>
    private static bool IsWithin(TimeOnly now, (string Start, string End)? window) =>
        window is { } resolved && IsWithin(now, resolved.Start, resolved.End);

    private static bool IsWithin(TimeOnly now, string startText, string endText)
    {
        // Both ends must parse with the shared time format; an unparsable end makes the schedule
        // inactive rather than throwing.
        if (!TimeOnly.TryParseExact(startText, StringTable.LoadTimeFormat(), out var start) ||
            !TimeOnly.TryParseExact(endText, StringTable.LoadTimeFormat(), out var end))
        {
            return false;
        }

        // Start is inclusive and end exclusive. For 22:00–06:00 the window wraps, so 23:30 and
        // 05:59 are within but 06:00 is not. Equal start and end is never within.
        return start <= end ? now >= start && now < end : now >= start || now < end;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Dispose neither takes the gate nor abandons layers; once disposed, StopAsync returns at
        // once, so layer cleanup has to come from StopAsync beforehand.
        disposed = true;
        suspended = true;
        // Cancelling ends the tick loop and any RestoreBrightnessAsync call still waiting on the
        // gate with the lifetime token.
        lifetime.Cancel();
        lifetime.Dispose();
    }

    private IEnumerable<StateLayerKeyState> GetLayerKeys(LayerToken layer) =>
        stateLayers.GetLayer(layer.GetLayerId())?.Keys ?? [];

    /// <summary>
    /// Tracks one idle layer; it starts active and is marked inactive when idle ends, then stays
    /// tracked until its restore finishes.
    /// </summary>
    private sealed class LayerToken
    {
        private readonly Guid id;
        private bool active;

        public LayerToken(Guid id)
        {
            this.id = id;
            this.active = true;
        }

        public Guid GetLayerId() => id;

        public bool IsActive() => active;

        public void SetActive(bool value) => active = value;
    }

    /// <summary>
    /// Tracks one per-monitor schedule layer, together with the window end string it was started
    /// with. GetDisplayId returns that end string. The applied flag records whether the monitor's
    /// indicator is currently shown.
    /// </summary>
    private sealed class ScheduledKeyLayer
    {
        private readonly Guid id;
        private readonly string scheduleEnd;
        private bool applied;

        public ScheduledKeyLayer(Guid id, string scheduleEnd)
        {
            this.id = id;
            this.scheduleEnd = scheduleEnd;
        }

        public Guid GetLayerId() => id;

        public string GetDisplayId() => scheduleEnd;

        public bool IsApplied() => applied;

        public void SetApplied(bool value) => applied = value;
    }

    /// <summary>
    /// Tracks the global schedule layer. Its key set is returned by reference and holds the
    /// monitors whose global indicator is currently shown; callers change that set in place.
    /// </summary>
    private sealed class GlobalScheduleSession
    {
        private readonly Guid id;
        private readonly string endTime;
        private readonly HashSet<string> keys;

        public GlobalScheduleSession(Guid id, string endTime)
        {
            this.id = id;
            this.endTime = endTime;
            this.keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public Guid GetLayerId() => id;

        public string GetEndTime() => endTime;

        public HashSet<string> GetKeys() => keys;
    }
}
