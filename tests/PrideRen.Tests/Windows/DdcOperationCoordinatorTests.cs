/*
 * Tests DdcOperationCoordinator, which runs work per route and index. Work on the same route runs
 * one call at a time while other routes proceed. A timed-out operation keeps its route busy until
 * the work really ends, a cancelled waiter gives up without touching the running work, and a
 * timeout of zero is refused.
 */
using PrideRen.Windows.Monitors;

namespace PrideRen.Tests.Windows;

public class DdcOperationCoordinatorTests
{
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task OperationsOnOneRouteRunOneAtATimeWhileOtherRoutesRun()
    {
        var coordinator = new DdcOperationCoordinator(new ListLog());
        var release = new ManualResetEventSlim();
        var running = 0;
        var overlapped = false;
        // Counts how many runs of this work are active at once. overlapped stays false only if the
        // two calls on the same route never run together.
        int Work()
        {
            if (Interlocked.Increment(ref running) > 1) overlapped = true;
            release.Wait();
            Interlocked.Decrement(ref running);
            return 1;
        }

        var first = coordinator.RunAsync(@"\\.\DISPLAY1", 0, "a", Work, Long);
        // This name differs from the first call only by case, and both use index 0, so it queues
        // behind the first call.
        var second = coordinator.RunAsync(@"\\.\display1", 0, "b", Work, Long);
        // Index 1 counts as another route, so this await returns while the first call is still
        // blocked.
        var other = await coordinator.RunAsync(@"\\.\DISPLAY1", 1, "c", () => 2, Long);
        await Task.Delay(100);
        Assert.False(second.IsCompleted);
        release.Set();

        Assert.Equal(new[] { 1, 1 }, await Task.WhenAll(first, second));
        Assert.Equal(2, other);
        Assert.False(overlapped);
    }

    [Fact]
    public async Task TimedOutOperationMakesLaterCallersBusyUntilItEnds()
    {
        var coordinator = new DdcOperationCoordinator(new ListLog());
        var release = new ManualResetEventSlim();

        // The work keeps blocking after the 50 ms timeout, so its route stays taken.
        await Assert.ThrowsAsync<TimeoutException>(() => coordinator.RunAsync("R", 0, "hung", () => release.Wait(), TimeSpan.FromMilliseconds(50)));
        // A later caller fails at once with the name of the hung operation instead of queueing.
        var busy = await Assert.ThrowsAsync<DdcOperationBusyException>(() => coordinator.RunAsync("R", 0, "next", () => 1, Long));
        Assert.Equal("hung", busy.OperationName);

        release.Set();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // Retries until the hung work has ended. After five seconds the filter no longer matches,
        // and the busy exception fails the test.
        while (true)
        {
            try
            {
                Assert.Equal(3, await coordinator.RunAsync("R", 0, "after", () => 3, Long));
                break;
            }
            catch (DdcOperationBusyException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }
        }
    }

    [Fact]
    public async Task CancelledWaiterLeavesTheRunningOperationAlone()
    {
        var coordinator = new DdcOperationCoordinator(new ListLog());
        var release = new ManualResetEventSlim();
        var first = coordinator.RunAsync("R", 0, "a", () => { release.Wait(); return 1; }, Long);
        using var cancel = new CancellationTokenSource(50);

        // The token cancels after 50 ms, while this call is still waiting behind the first.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => coordinator.RunAsync("R", 0, "b", () => 2, Long, cancel.Token));
        release.Set();
        Assert.Equal(1, await first);
    }

    [Fact]
    public async Task NonPositiveTimeoutIsRejected()
        => await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new DdcOperationCoordinator(new ListLog()).RunAsync("R", 0, "a", () => 1, TimeSpan.Zero));
}
