/*
 * Keeps system sleep prevention in step with the settings, including an optional expiry time. Each
 * RunExclusive call takes a one-slot gate and runs Reschedule, which reads the settings under a
 * lock, switches the blocker and arms a one-shot timer that calls RunExclusive again when the
 * expiry passes. On expiry the settings are cleared and saved, and the UI is refreshed. Stop marks
 * the scheduler disposed, cancels the timer, waits for any run in progress and then disposes the
 * blocker; a version counter keeps a timer created by an outdated run from being kept.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Windows;

namespace App.Desktop;

/// <summary>
/// Holds only an in-memory flag; Dispose resets it to inactive.
/// </summary>
sealed class PreventSleepService : IPreventSleepService, IDisposable
{
    public bool IsActive { get; private set; }

    public void SetActive(bool enabled)
    {
        IsActive = enabled;
    }

    public void Dispose()
    {
        IsActive = false;
    }
}

sealed class SleepPreventionScheduler : IDisposable
{
    private readonly SleepBlocker executionState;
    private readonly AppSettings settings;
    private readonly Func<Task> saveSettings;
    private readonly Action refreshUi;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly ILocalLog? log;
    private readonly object sync = new();
    /// <summary>
    /// Lets only one Reschedule run at a time, including runs started by the timer; DisposeCore
    /// also waits on this gate.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    private System.Threading.Timer? expirationTimer;
    /// <summary>
    /// Incremented by every Reschedule and by Stop; a run keeps its new timer only if the counter
    /// still holds the value that run took.
    /// </summary>
    private int stateVersion;
    private bool disposed;
    private Task? disposalTask;

    public SleepPreventionScheduler(SleepBlocker executionState, AppSettings settings, Func<Task> saveSettings, Action refreshUi, Func<DateTimeOffset>? utcNow = null, ILocalLog? log = null)
    {
        this.executionState = executionState;
        this.settings = settings;
        this.saveSettings = saveSettings;
        this.refreshUi = refreshUi;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.log = log;
    }

    public async Task RunExclusive()
    {
        await saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await Reschedule().ConfigureAwait(false);
        }
        finally
        {
            saveGate.Release();
        }
    }

    private async Task Reschedule()
    {
        System.Threading.Timer? existingTimer;
        var expired = false;
        TimeSpan? remaining = null;
        bool preventSleep;
        int version;
        lock (sync)
        {
            if (disposed)
            {
                return;
            }

            // The old timer is detached here and disposed after the lock is released.
            existingTimer = expirationTimer;
            expirationTimer = null;
            version = ++stateVersion;
            preventSleep = settings.PreventSystemSleep;
            // Turning prevention off also clears any expiry that is left over.
            if (!preventSleep)
            {
                settings.PreventSystemSleepUntilUtc = null;
            }
            else if (settings.PreventSystemSleepUntilUtc is { } expirationUtc)
            {
                // Example: an expiry of 10:30 UTC with the time now 10:00 leaves 30 minutes, so a
                // timer is armed; at 10:30 or later the remaining time is zero or negative, so
                // prevention is switched off and the expiry is cleared in the settings.
                remaining = expirationUtc.ToUniversalTime() - utcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    preventSleep = false;
                    expired = true;
                    settings.PreventSystemSleep = false;
                    settings.PreventSystemSleepUntilUtc = null;
                    remaining = null;
                }
            }
        }

        existingTimer?.Dispose();
        executionState.TrySetActive(preventSleep);

        if (remaining is { } windowRemaining)
        {
            // A period of InfiniteTimeSpan makes the timer fire once; its callback goes back
            // through RunExclusive.
            var timer = new System.Threading.Timer(OnExpirationElapsed, null, windowRemaining, System.Threading.Timeout.InfiniteTimeSpan);
            lock (sync)
            {
                // If Stop ran while the timer was being created, the new timer is disposed so that
                // nothing fires after disposal.
                if (!disposed && version == stateVersion)
                {
                    expirationTimer = timer;
                }
                else
                {
                    timer.Dispose();
                }
            }
        }

        if (expired)
        {
            // A failed save is logged, and the UI is still refreshed.
            try
            {
                await saveSettings().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                log?.Error(nameof(SleepBlocker), "Failed to persist expired system sleep prevention", exception);
            }

            refreshUi();
        }
    }

    public Task Stop()
    {
        lock (sync)
        {
            // Repeated calls return the same disposal task.
            if (disposalTask is not null)
            {
                return disposalTask;
            }

            disposed = true;
            stateVersion++;
            expirationTimer?.Dispose();
            expirationTimer = null;
            disposalTask = DisposeCore();
            return disposalTask;
        }
    }

    /// <summary>
    /// Taking and releasing the gate waits for any Reschedule already running; later runs return
    /// early because disposed is set. Disposing the blocker then switches prevention off.
    /// </summary>
    private async Task DisposeCore()
    {
        await saveGate.WaitAsync().ConfigureAwait(false);
        saveGate.Release();
        executionState.Dispose();
    }

    public void Dispose()
    {
        // Does not wait for disposal to finish; a fault in Stop is only logged.
        Stop().ContinueWith(OnStopFaulted, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    private void OnExpirationElapsed(object? state)
    {
        _ = RunExclusive();
    }

    private void OnStopFaulted(Task task)
    {
        if (task.IsFaulted && task.Exception is { } exception)
        {
            log?.Error(nameof(SleepBlocker), "Failed to stop system sleep prevention", exception.GetBaseException());
        }
    }
}
