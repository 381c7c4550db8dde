/*
 * Writes stored per-monitor brightness values back when focus mode ends, moves focus to the
 * monitor under the cursor after a dwell, dismisses an update notice, and takes a monitor to a
 * target level in one write or in timed steps. The focus fields are shared: isFocusWriting is set
 * during a flush, and FollowFocusedMonitorAsync returns early while it is set.
 * ApplyLevelWithTransitionAsync probes the current level and passes multi-step moves to
 * StepToLevelAsync, which calls applyLevel once per step.
 */
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    private async Task FlushBrightnessSyncAsync(bool reportSummary)
    {
        StopFocusFollow();
        // Returns at once when focus is inactive and nothing is stored; otherwise it writes each
        // stored value, then clears all focus state.
        if (!isFocusActive && brightnessByMonitor.Count == 0)
        {
            return;
        }

        // Set before the writes so focus following stops while they run; the finally block clears
        // it even if a write throws.
        isFocusWriting = true;
        RaiseFocusStateChanged();
        try
        {
            var succeeded = 0;
            var failed    = 0;
            using (WriteOriginContext.Push(WriteOrigin.User))
            {
                // Loops over a copy, so the dictionary can change during the awaits without
                // breaking the loop.
                foreach (var entry in brightnessByMonitor.ToArray())
                {
                    if (string.Equals(entry.Key, focusedMonitorId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var monitor = Monitors.FirstOrDefault(item =>
                        string.Equals(item.Id, entry.Key, StringComparison.OrdinalIgnoreCase));
                    // Skips the write when the shown value already matches after rounding and
                    // clamping to 0–100; e.g. a Brightness of 49.6 rounds to 50 and matches a
                    // stored 50.
                    if (monitor != null && (uint)Math.Clamp(Math.Round(monitor.Brightness), 0d, 100d) == entry.Value)
                    {
                        continue;
                    }

                    var result = await monitorControlService.SetBrightnessAsync(entry.Key, entry.Value, default);
                    // A result that succeeds without being applied counts toward neither tally.
                    if (result.WasApplied)
                    {
                        monitor?.ForceBrightnessValue(entry.Value);
                        succeeded++;
                    }
                    else if (!result.IsSuccess)
                    {
                        failed++;
                        localLog.Error(
                            global::Resources.UiStrings.KF(),
                            entry.Key + global::Resources.UiStrings.aoE() + result.Message,
                            result.Exception);
                    }
                }
            }

            // Reached only when the loop finishes; if a write throws, the stored values and focus
            // fields stay as they were.
            brightnessByMonitor.Clear();
            isFocusActive       = false;
            isFocusForced       = false;
            focusedMonitorId    = null;
            focusedMonitorName  = null;
            focusCandidateId    = null;
            focusCandidateSince = null;
            SetStatus(global::AppLocalization.Localizer.Get(global::Resources.UiStrings.Ko(), succeeded), true, failed > 0);
            if (reportSummary)
            {
                // The summary is Success only when no write failed.
                RecordFocusBrightnessApplication(false, null, 0u, failed == 0 ? PresetApplicationStatus.Success : PresetApplicationStatus.Failed);
            }
        }
        finally
        {
            isFocusWriting = false;
            RaiseFocusStateChanged();
        }
    }

    /// <summary>
    /// The update notice's dismiss: the version is skipped from now on.
    /// </summary>
    private partial async Task DismissUpdateAsync()
    {
        if (availableUpdate is null)
        {
            return;
        }

        Settings.SkippedUpdateVersion = availableUpdate.Version;
        SetAvailableUpdate(null);

        if (onSyncModeChanged != null)
        {
            await onSyncModeChanged();
        }
    }

    /// <summary>
    /// A null now uses the current UTC time; passing a value lets the caller control dwell timing.
    /// </summary>
    internal async Task FollowFocusedMonitorAsync(DateTimeOffset? now)
    {
        // Follows the monitor only once the cursor has stayed on it for at least FocusFollowDwell. For example,
        // with a 500 ms dwell, calls at 0, 300 and 600 ms fire on the third.
        if (!isFocusActive || isFocusWriting || isFocusForced || !Settings.FocusFollowCursor || cursorMonitorIdProvider == null)
        {
            return;
        }

        var monitorId = cursorMonitorIdProvider();
        // If the cursor is on no monitor or back on the focused one, any pending candidate is
        // cancelled.
        if (string.IsNullOrWhiteSpace(monitorId) || string.Equals(monitorId, focusedMonitorId, StringComparison.OrdinalIgnoreCase))
        {
            focusCandidateId = null;
            focusCandidateSince = null;
            return;
        }

        var monitor = Monitors.FirstOrDefault(item =>
            string.Equals(item.Id, monitorId, StringComparison.OrdinalIgnoreCase));
        // An id not found in Monitors leaves the candidate and its start time untouched.
        if (monitor == null)
        {
            return;
        }

        var timestamp = now ?? DateTimeOffset.UtcNow;
        // The first sighting of a new monitor only starts its dwell clock, so it cannot switch
        // focus on that same call.
        if (!string.Equals(focusCandidateId, monitor.Id, StringComparison.OrdinalIgnoreCase))
        {
            focusCandidateId = monitor.Id;
            focusCandidateSince = timestamp;
            return;
        }

        if (focusCandidateSince is not { } focusedSince || !(timestamp - focusedSince >= FocusFollowDwell))
        {
            return;
        }

        // Cleared before applying, so the next switch needs a full dwell of its own.
        focusCandidateId = null;
        focusCandidateSince = null;
        await ApplyFocusBrightnessAsync(monitor.Id);
    }

    private async Task<MonitorOperationResult> StepToLevelAsync(
        string monitorId,
        uint startLevel,
        uint endLevel,
        PresetTransition transition,
        Func<uint, CancellationToken, Task<MonitorOperationResult>> applyLevel,
        CancellationToken cancellationToken)
    {
        var levels = BuildBrightnessSteps(startLevel, endLevel);
        if (levels.Count == 0)
        {
            return new MonitorOperationResult(monitorId, MonitorOperationStatus.Skipped, global::Resources.UiStrings.aVW(), null);
        }

        var duration  = GetTransitionDuration(transition);
        // The duration is split evenly across the steps; e.g. 1 s over 10 levels waits 100 ms
        // before each write, the first included. Count is at least one because of the check above.
        var stepDelay = TimeSpan.FromTicks(duration.Ticks / levels.Count);
        MonitorOperationResult? lastResult = null;
        foreach (var level in levels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (stepDelay > TimeSpan.Zero)
            {
                await delayAsync(stepDelay, cancellationToken);
            }

            lastResult = await applyLevel(level, cancellationToken);
            // Stops at the first step that is not Success and returns it, so the monitor stays at
            // the last level written.
            if (lastResult.Status != MonitorOperationStatus.Success)
            {
                return lastResult;
            }
        }

        return lastResult ?? new MonitorOperationResult(monitorId, MonitorOperationStatus.Failed, global::Resources.UiStrings.aVw(), null);
    }

    private async Task<MonitorOperationResult> ApplyLevelWithTransitionAsync(
        string monitorId,
        uint targetLevel,
        bool forceWrite,
        PresetTransition transition,
        Func<CancellationToken, Task<(MonitorOperationResult Result, uint? Level)>> probeLevel,
        Func<uint, CancellationToken, Task<MonitorOperationResult>> applyLevel,
        CancellationToken cancellationToken)
    {
        var probe = await probeLevel(cancellationToken);
        // When the current level can't be read, the target is written directly with no transition.
        if (probe.Result.Status != MonitorOperationStatus.Success || probe.Level is not { } currentLevel)
        {
            return await applyLevel(targetLevel, cancellationToken);
        }

        if (currentLevel == targetLevel)
        {
            // forceWrite writes even when the level already matches; otherwise the result is
            // Skipped.
            if (forceWrite)
            {
                return await applyLevel(targetLevel, cancellationToken);
            }

            return new MonitorOperationResult(monitorId, MonitorOperationStatus.Skipped, global::Resources.UiStrings.aVW(), null);
        }

        // Instant uses one write; other transitions step from the probed level.
        if (transition == PresetTransition.Instant)
        {
            return await applyLevel(targetLevel, cancellationToken);
        }

        return await StepToLevelAsync(monitorId, currentLevel, targetLevel, transition, applyLevel, cancellationToken);
    }
}
