using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

// Capture and restore (CaptureOriginalBrightnessAsync, RunShutdownAsync) are private and no public
// member reaches them yet, so only the pass-through, the authorization scope and the result counts
// are tested here.
public class ChillBrightnessTests
{
    [Fact]
    public async Task Outside_chill_every_call_passes_through_to_the_monitor()
    {
        var monitors = new FakeMonitors();
        var chill = new ChillBrightnessControlService(monitors);

        var brightness = await chill.SetBrightnessAsync("mon_a", 30);
        var feature = await chill.SetFeatureAsync("mon_a", 0x10, 20);
        await chill.SetFeatureAsync("mon_a", 0x12, 80);
        var (_, read) = await chill.GetBrightnessAsync("mon_a");

        Assert.Equal(MonitorOperationStatus.Success, brightness.Status);
        Assert.Equal(MonitorOperationStatus.Success, feature.Status);
        Assert.Equal(["set brightness mon_a 30", "set vcp10 mon_a 20", "set vcp12 mon_a 80", "get brightness mon_a"], monitors.Calls);
        Assert.Equal(30u, read);
        Assert.False(chill.IsActive);
        Assert.Equal(0, chill.PendingRestorationCount);
    }

    [Fact]
    public void Authorization_scopes_set_and_restore_the_flow_state_once()
    {
        var chill = new ChillBrightnessControlService(new FakeMonitors());

        var outer = chill.EnterCoordinatorWriteAuthorization(true);
        Assert.True(chill.CaptureCoordinatorWriteAuthorization());
        var inner = chill.EnterCoordinatorWriteAuthorization(false);
        Assert.False(chill.CaptureCoordinatorWriteAuthorization());

        inner.Dispose();
        Assert.True(chill.CaptureCoordinatorWriteAuthorization());
        using (chill.EnterCoordinatorWriteAuthorization(false))
        {
            inner.Dispose();
            Assert.False(chill.CaptureCoordinatorWriteAuthorization());
        }

        outer.Dispose();
        Assert.False(chill.CaptureCoordinatorWriteAuthorization());
    }

    [Fact]
    public void A_skipped_write_counts_as_neither_applied_nor_failed()
    {
        var result = new ChillBrightnessChangeResult(
        [
            new MonitorOperationResult("a", MonitorOperationStatus.Success, ""),
            new MonitorOperationResult("b", MonitorOperationStatus.Skipped, ""),
            new MonitorOperationResult("c", MonitorOperationStatus.TimedOut, ""),
        ]);

        Assert.Equal((1, 1, 1), (result.AppliedCount, result.SkippedCount, result.FailureCount));
    }
}
