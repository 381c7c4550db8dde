using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed partial class PresetService
{
    /// <summary>
    /// Starts the next channel of a group and queues its first write. The first channel starts
    /// from its probe; a later one starts where the previous channel of the group left the
    /// display, since the snapshot no longer holds that value. A channel that needs no write
    /// takes its result at once and the group moves on.
    /// </summary>
    private static async Task ScheduleNextAsync(
        TransitionGroup group,
        List<TransitionStep> pending,
        double nowSeconds,
        CancellationToken cancellationToken)
    {
        while (group.NextIndex < group.Channels.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var channel = group.Channels[group.NextIndex];
            var startSeconds = group.HasPrevious ? group.PreviousCompletedSeconds : nowSeconds;
            var probe = group.PreviousSucceeded
                ? new TransitionProbe(
                    group.PreviousValue,
                    group.PreviousValue == channel.Target
                        ? new MonitorOperationResult(channel.MonitorId, MonitorOperationStatus.Skipped, $"Value {channel.Target} is already current.")
                        : null)
                : await channel.ProbeAsync(cancellationToken);
            if (probe.Result is not null)
            {
                // A probe that knows the current value leaves it for the next channel; one that
                // failed leaves the display's value unknown.
                channel.Result = probe.Result;
                group.NextIndex++;
                group.HasPrevious = true;
                group.PreviousCompletedSeconds = startSeconds;
                group.PreviousSucceeded = probe.CurrentValue is not null;
                group.PreviousFailed = !group.PreviousSucceeded;
                group.PreviousValue = probe.CurrentValue;
                continue;
            }

            group.Current = channel;
            var duration = GetTransitionDuration(channel.Transition);
            // After a failed channel the start value is unknown, so the target is written at once.
            pending.Add(group.PreviousFailed || probe.CurrentValue is not { } from
                ? new TransitionStep(group, channel, [channel.Target], 0, startSeconds, false, true, TimeSpan.Zero)
                : duration == TimeSpan.Zero
                    ? new TransitionStep(group, channel, [channel.Target], 0, startSeconds, true, false, TimeSpan.Zero)
                    : new TransitionStep(group, channel, BuildTransitionSteps(from, channel.Target), 0, startSeconds, false, false, duration));
            return;
        }
    }
}
