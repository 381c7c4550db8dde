using App.Desktop;

namespace PrideRen.Tests.App;

public class CommandQueueTests
{
    [Fact]
    public async Task QueuedWorkRunsOneAtATimeInOrder()
    {
        var queue = new SerialTaskQueue();
        var release = new TaskCompletionSource();
        var order = new List<int>();
        var running = 0;
        var overlapped = false;

        async Task<int> Work(int id, Task wait)
        {
            overlapped |= Interlocked.Increment(ref running) > 1;
            await wait;
            lock (order) order.Add(id);
            Interlocked.Decrement(ref running);
            return id;
        }

        var first = queue.Enqueue(() => Work(1, release.Task));
        var second = queue.Enqueue(() => Work(2, Task.CompletedTask));
        var third = queue.Enqueue(() => Work(3, Task.CompletedTask));
        release.SetResult();

        Assert.Equal(new[] { 1, 2, 3 }, await Task.WhenAll(first, second, third));
        Assert.Equal(new[] { 1, 2, 3 }, order);
        Assert.False(overlapped);
    }

    [Fact]
    public async Task WaitingCoalescedRequestIsReplacedAndItsCallerGetsTheNewestResult()
    {
        var queue = new SerialTaskQueue();
        var release = new TaskCompletionSource();
        SerialTaskQueue.WorkToken? runningToken = null;
        var ran = new List<string>();

        var running = queue.Enqueue(async token =>
        {
            runningToken = token;
            await release.Task;
            return "first";
        });
        var replaced = queue.Enqueue(token => { ran.Add("replaced"); return Task.FromResult("replaced"); });
        var newest = queue.Enqueue(token => { ran.Add("newest"); return Task.FromResult("newest"); });

        // The running request has been superseded by the later ones.
        Assert.False(runningToken!.IsCurrent);
        Assert.False(runningToken.RunIfCurrent(() => ran.Add("late")));
        release.SetResult();

        Assert.Equal("first", await running);
        Assert.Equal("newest", await replaced);
        Assert.Equal("newest", await newest);
        Assert.Equal(new[] { "newest" }, ran);
    }

    [Fact]
    public async Task FailureReachesOnlyItsOwnCallerAndTheQueueGoesOn()
    {
        var queue = new SerialTaskQueue();

        var failing = queue.Enqueue<int>(() => throw new InvalidOperationException("boom"));
        var canceled = queue.Enqueue<int>(() => throw new OperationCanceledException());
        var next = queue.Enqueue(() => Task.FromResult(7));

        await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canceled);
        Assert.True(canceled.IsCanceled);
        Assert.Equal(7, await next);
    }
}
