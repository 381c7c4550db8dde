/*
 * Checks that the latest-value queue applies one value at a time and keeps only the newest value
 * that arrives while an apply is running. It also checks that exceptions are reported through
 * Failed without stopping the queue, and that BecameIdle is held back while a sequence is open.
 */
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class LatestValueQueueTests
{
    [Fact]
    public async Task Values_queued_during_an_apply_collapse_into_the_newest_and_a_failure_does_not_stop_the_queue()
    {
        var applied = new List<int>();
        var release = new TaskCompletionSource();
        var failures = new List<Exception>();
        using var queue = new LatestValueQueue<int>(async value =>
        {
            applied.Add(value);
            if (value == 1)
                await release.Task;
            if (value == 3)
                throw new InvalidOperationException("device gone");
        });
        queue.Failed += failures.Add;

        queue.Enqueue(1);
        // Value 1 is still waiting on release, so 2 is replaced by 3 before it ever runs.
        queue.Enqueue(2);
        queue.Enqueue(3);
        Assert.False(queue.WhenIdle.IsCompleted);
        release.SetResult();
        await queue.WhenIdle;
        // After value 3 threw, the queue still accepts and applies 4.
        queue.Enqueue(4);
        await queue.WhenIdle;

        Assert.Equal([1, 3, 4], applied);
        Assert.Equal("device gone", Assert.Single(failures).Message);
    }

    [Fact]
    public async Task A_sequence_holds_back_the_idle_event_until_it_ends_and_nothing_runs_after_dispose()
    {
        var applied = new List<int>();
        var idle = 0;
        var queue = new LatestValueQueue<int>(value =>
        {
            applied.Add(value);
            return Task.CompletedTask;
        });
        queue.BecameIdle += () => idle++;

        queue.BeginSequence();
        queue.Enqueue(1);
        await queue.WhenIdle;
        Assert.Equal(0, idle);
        queue.EndSequence();
        // The second EndSequence raises no further idle event, so the count stays at one.
        queue.EndSequence();
        Assert.Equal(1, idle);

        queue.Dispose();
        // After Dispose, Enqueue is ignored and WhenIdle still completes.
        queue.Enqueue(2);
        await queue.WhenIdle;
        Assert.Equal([1], applied);
    }
}
