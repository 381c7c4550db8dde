/*
 * Turns the user's sleep-prevention request into an in-memory state and keeps it in line with an
 * optional expiry time. It also provides a display topology service that reports no targets and
 * refuses every change. The scheduler reads the persisted settings, switches the controller on or
 * off and arms a one-shot timer for the expiry. When the timer fires, it refreshes again, finds
 * the time has passed, clears the settings, saves them and reports completion. Refreshes are
 * serialized by a semaphore, while timer swaps and disposal share a separate lock and a generation
 * counter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace Adapters;

/// <summary>
/// Owns the process-level execution state requested by the user. The sleep
/// service is injected so apply/reset operations remain testable.
/// </summary>
internal sealed class SleepPreventionController : System.IDisposable
{
    private readonly IPreventSleepService preventSleep;
    private readonly ILocalLog log;

    public SleepPreventionController(IPreventSleepService preventSleep, ILocalLog log)
    {
        this.preventSleep = preventSleep;
        this.log = log;
    }

    /// <summary>
    /// Returns true only when the call did not throw and the service then reports the requested
    /// state; failures are logged and returned as false instead of thrown.
    /// </summary>
    public bool ApplySleepState(bool active)
    {
        try
        {
            this.preventSleep.SetActive(active);
            this.log.Information(nameof(SleepPreventionController), active ? "PreventSleepEnabled" : "PreventSleepDisabled");
            return this.preventSleep.IsActive == active;
        }
        catch (System.Exception exception)
        {
            this.log.Error(nameof(SleepPreventionController), active ? "PreventSleepEnableFailed" : "PreventSleepDisableFailed", exception);
            return false;
        }
    }

    public void Dispose()
    {
        // Switches prevention off before releasing the service, so disposal leaves no active
        // request behind.
        _ = this.ApplySleepState(false);
        ((System.IDisposable)this.preventSleep).Dispose();
    }
}

/// <summary>
/// Keeps the requested sleep prevention state in memory.
/// </summary>
internal sealed class SleepBlocker : IPreventSleepService, System.IDisposable
{
    public bool IsActive { get; private set; }

    public void SetActive(bool enabled)
    {
        // Only stores the flag, which the controller reads back to confirm the change.
        this.IsActive = enabled;
    }

    public void Dispose()
    {
        this.IsActive = false;
    }
}

/// <summary>
/// Owns the persisted in-session timer and performs its work through a
/// non-reentrant executor.
/// </summary>
internal sealed class PreventSleepScheduler : System.IDisposable
{
    /// <summary>
    /// Admits one refresh at a time, so timer callbacks and explicit refreshes cannot interleave
    /// their settings changes.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object timerGate = new();
    private readonly SleepPreventionController powerManager;
    private readonly AppSettings settings;
    private readonly System.Func<Task> save;
    private readonly System.Action publishComplete;
    private readonly System.Func<System.DateTimeOffset> utcNow;
    private readonly ILocalLog? log;

    private Timer? timer;
    /// <summary>
    /// Incremented by each refresh and by disposal; a timer built outside the lock is kept only if
    /// no other refresh or disposal ran in the meantime.
    /// </summary>
    private int generation;
    private bool disposed;

    public PreventSleepScheduler(
        SleepPreventionController powerManager,
        AppSettings settings,
        System.Func<Task> save,
        System.Action publishComplete,
        System.Func<System.DateTimeOffset>? utcNow = null,
        ILocalLog? log = null)
    {
        this.powerManager = powerManager;
        this.settings = settings;
        this.save = save;
        this.publishComplete = publishComplete;
        this.utcNow = utcNow ?? (static () => System.DateTimeOffset.UtcNow);
        this.log = log;
    }

    public async Task RefreshAsync()
    {
        await this.gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await this.ApplyScheduleAsync().ConfigureAwait(false);
        }
        finally
        {
            this.gate.Release();
        }
    }

    private async Task ApplyScheduleAsync()
    {
        System.TimeSpan? newDelay = null;
        Timer? completedTimer;
        int runGeneration;
        bool active;
        bool expired = false;

        lock (this.timerGate)
        {
            if (this.disposed)
            {
                return;
            }

            // The old timer is detached here and disposed after the lock, so a refresh replaces
            // timers rather than adding them.
            completedTimer = this.timer;
            this.timer = null;
            runGeneration = ++this.generation;
            active = this.settings.PreventSystemSleep;

            if (!active)
            {
                this.settings.PreventSystemSleepUntilUtc = null;
            }
            else if (this.settings.PreventSystemSleepUntilUtc is { } until)
            {
                // Example: expiry 10:00 UTC and now 9:30 UTC give a 30-minute delay; at or after
                // 10:00 the delay is zero or negative, so the request is treated as expired and
                // cleared.
                newDelay = until.ToUniversalTime() - this.utcNow();
                if (newDelay is not null && newDelay <= System.TimeSpan.Zero)
                {
                    active = false;
                    expired = true;
                    this.settings.PreventSystemSleep = false;
                    this.settings.PreventSystemSleepUntilUtc = null;
                    newDelay = null;
                }
            }
        }

        completedTimer?.Dispose();
        _ = this.powerManager.ApplySleepState(active);

        if (newDelay is { } delay)
        {
            // The infinite period makes it fire once, and the refresh it triggers arms the next
            // timer if one is still needed.
            var nextTimer = new Timer(this.OnTimerElapsed, null, delay, System.Threading.Timeout.InfiniteTimeSpan);
            lock (this.timerGate)
            {
                // A newer refresh or disposal changed the generation, so this timer is stale and
                // is disposed instead of stored.
                if (!this.disposed && runGeneration == this.generation)
                {
                    this.timer = nextTimer;
                }
                else
                {
                    nextTimer.Dispose();
                }
            }
        }

        if (expired)
        {
            try
            {
                // A failed save is only logged; completion is still published because the settings
                // and the sleep state are already switched off in memory.
                await this.save().ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                this.log?.Error(nameof(SleepPreventionController), "SleepTimerSaveFailed", exception);
            }

            this.publishComplete();
        }
    }

    private void OnTimerElapsed(object? state) => _ = this.RefreshAsync();

    public void Dispose()
    {
        lock (this.timerGate)
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            // Bumping the generation makes any refresh in progress drop the timer it is about to
            // store.
            ++this.generation;
            this.timer?.Dispose();
            this.timer = null;
        }

        this.powerManager.Dispose();
    }
}

/// <summary>
/// Topology provider without a native backend. It reports no targets and
/// marks every requested monitor change as unavailable.
/// </summary>
internal sealed class WindowsDisplayTopologyService : IWindowsDisplayTopologyService
{
    public Task<WindowsDisplayTopologyInventory> GetInventoryAsync(
        System.Collections.Generic.IReadOnlyList<MonitorProfile> profiles,
        System.Threading.CancellationToken cancellationToken = default) =>
        Task.FromResult(new WindowsDisplayTopologyInventory(System.Array.Empty<WindowsDisplayTopologyTarget>()));

    public Task<WindowsDisplayTopologyMutationResult> ApplyAsync(
        WindowsDisplayTopologyMutation mutation,
        System.Collections.Generic.IReadOnlyList<MonitorProfile> profiles,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Example: enable ["A"] and disable ["a", "B"] give two Unavailable results, "A" and "B",
        // because ids are compared ignoring case and the first spelling is kept.
        var results = mutation.EnableMonitorIds.Concat(mutation.DisableMonitorIds)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Select(id => new MonitorOperationResult(
                id,
                MonitorOperationStatus.Unavailable,
                "A verified Windows multi-monitor topology backend is required; the app has no persistent CCD mirror configuration to apply.",
                null))
            .ToArray();

        return Task.FromResult(new WindowsDisplayTopologyMutationResult(
            false,
            results,
            System.Array.Empty<string>(),
            null));
    }
}
