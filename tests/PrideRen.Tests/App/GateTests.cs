using App.Settings;
using PrideRen.App.ViewModels;

namespace PrideRen.Tests.App;

public class GateTests
{
    [Fact]
    public async Task RunOnceGateRunsTheFirstActionOnlyAndSealHandsBackItsTask()
    {
        var gate = new RunOnceGate();
        var runs = 0;

        var first = gate.RunOnce(() => { runs++; return Task.Delay(10); });
        var second = gate.RunOnce(() => { runs++; return Task.CompletedTask; });

        Assert.Same(first, gate.Seal());
        await first;
        Assert.True(second.IsCompletedSuccessfully);
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task RunOnceGateNeverRunsAfterCancelAndTurnsAThrowIntoAFaultedTask()
    {
        var cancelled = new RunOnceGate();
        cancelled.Cancel();
        await cancelled.RunOnce(() => throw new InvalidOperationException());
        Assert.True(cancelled.Seal().IsCompletedSuccessfully);

        var throwing = new RunOnceGate();
        var task = throwing.RunOnce(() => throw new InvalidOperationException("sync"));
        Assert.Same(task, throwing.Seal());
        await Assert.ThrowsAsync<InvalidOperationException>(() => task);
    }

    [Fact]
    public async Task ExclusiveGateRefusesWorkWhileActiveAndWaitsForWorkInFlight()
    {
        var gate = new ExclusiveGate();
        var release = new TaskCompletionSource();
        var inFlight = gate.Read(() => release.Task);

        var drained = gate.RunExclusive(() => { });
        Assert.False(drained.IsCompleted);
        Assert.False(await gate.Read(() => Task.CompletedTask));
        Assert.True(gate.Read(active => active));

        release.SetResult();
        Assert.True(await inFlight);
        await drained.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ExclusiveGateClearsTheModeEvenWhenTheExclusiveWorkFails()
    {
        var gate = new ExclusiveGate();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            gate.RunExclusiveAsync(() => { }, () => throw new InvalidOperationException()));

        Assert.True(await gate.Read(() => Task.CompletedTask));
    }

    [Fact]
    public async Task RefreshReporterReleasesTheWaiterOnlyOnANewerUsableRefresh()
    {
        var reporter = new RefreshReporter();
        var wait = reporter.WaitForGenerationAsync(5, CancellationToken.None);

        reporter.OnRefreshCompleted(new MonitorRefreshCompletion(MonitorRefreshResult.Failed, 9));
        reporter.OnRefreshCompleted(new MonitorRefreshCompletion(MonitorRefreshResult.Usable, 5));
        Assert.False(wait.IsCompleted);

        reporter.OnRefreshCompleted(new MonitorRefreshCompletion(MonitorRefreshResult.Usable, 6));
        await wait.WaitAsync(TimeSpan.FromSeconds(5));

        // A request older than the last usable refresh needs no wait; a newer one does.
        Assert.True(reporter.WaitForGenerationAsync(5, CancellationToken.None).IsCompleted);
        Assert.False(reporter.WaitForGenerationAsync(6, CancellationToken.None).IsCompleted);
    }
}
