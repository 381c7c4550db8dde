/*
 * Tests ChillBrightnessControlService wrapped around FakeMonitors. While a chill layer is active,
 * writes made under the Layer write origin pass and an ordinary brightness write is skipped. The
 * service captures each targeted monitor's brightness once, and restores it through a write the
 * caller supplies. A predicate decides whether a restoration stays pending. During shutdown,
 * brightness feature writes are still held back. Outside chill every call reaches the monitor
 * service unchanged.
 */
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class ChillBrightnessTests
{
    /// <summary>
    /// The Layer origin is pushed only for this one write and popped by the using when it returns.
    /// The single result is wrapped so callers get applied and failure counts.
    /// </summary>
    private static async Task<ChillBrightnessChangeResult> LayerWrite(ChillBrightnessControlService chill, string monitorId, uint value)
    {
        using var origin = WriteOriginContext.Push(WriteOrigin.Layer);
        return new ChillBrightnessChangeResult([await chill.SetBrightnessAsync(monitorId, value)]);
    }

    [Fact]
    public async Task Chill_captures_the_original_brightness_holds_back_other_writes_and_restoring_ends_it()
    {
        var monitors = new FakeMonitors();
        monitors.Values[("A", "brightness")] = 70;
        monitors.Values[("B", "brightness")] = 40;
        var chill = new ChillBrightnessControlService(monitors);
        ChillBrightnessTarget[] targets = [new("A", true, true), new("B", false, true)];

        var dimmed = await chill.RunActiveLayerOperationAsync(targets, () => LayerWrite(chill, "A", 20));
        // A second layer write to 10 leaves the captured original at 70, since capture happens
        // only once per monitor.
        await chill.RunActiveLayerOperationAsync(targets, () => LayerWrite(chill, "A", 10));
        var ordinary = await chill.SetBrightnessAsync("A", 90);

        Assert.Equal(1, dimmed.AppliedCount);
        Assert.True(chill.IsActive);
        // Looking up "a" finds monitor A's value, so captured ids compare ignoring case.
        Assert.True(chill.TryGetCapturedBrightness("a", out var original));
        Assert.Equal(70u, original);
        Assert.False(chill.TryGetCapturedBrightness("B", out _));
        Assert.Equal(MonitorOperationStatus.Skipped, ordinary.Status);

        // With the predicate answering false, the restore completes: chill ends, nothing is
        // pending, A is back at 70, and ordinary writes succeed again.
        var restored = await chill.DeactivateLayerAsync(() => LayerWrite(chill, "A", original), static _ => false);

        Assert.Equal(1, restored.AppliedCount);
        Assert.False(chill.IsActive);
        Assert.Equal(0, chill.PendingRestorationCount);
        Assert.Equal(70u, monitors.Values[("A", "brightness")]);
        Assert.Equal(MonitorOperationStatus.Success, (await chill.SetBrightnessAsync("A", 90)).Status);
    }

    [Fact]
    public async Task A_restore_with_monitors_missing_keeps_chill_and_shutdown_blocks_all_but_layer_writes()
    {
        var monitors = new FakeMonitors();
        monitors.Values[("A", "brightness")] = 70;
        var chill = new ChillBrightnessControlService(monitors);
        await chill.RunActiveLayerOperationAsync([new ChillBrightnessTarget("A", true, true)], () => LayerWrite(chill, "A", 20));

        // With the predicate answering true, the restore still runs but stays counted as pending,
        // and chill remains active.
        await chill.DeactivateLayerAsync(() => LayerWrite(chill, "A", 70), static _ => true);
        Assert.True(chill.IsActive);
        Assert.Equal(1, chill.PendingRestorationCount);

        // Shutdown applies the final layer write and ends chill. Afterwards feature 0x10 is
        // skipped while 0x12 still succeeds.
        var final = await chill.BeginShutdownAndDeactivateAsync(() => LayerWrite(chill, "A", 70), static _ => false);
        Assert.Equal(1, final.AppliedCount);
        Assert.True(chill.IsShutdownRequested);
        Assert.False(chill.IsActive);
        Assert.Equal(MonitorOperationStatus.Skipped, (await chill.SetFeatureAsync("A", 0x10, 50)).Status);
        Assert.Equal(MonitorOperationStatus.Success, (await chill.SetFeatureAsync("A", 0x12, 50)).Status);
    }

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
        // FakeMonitors logs each call; feature writes appear as "set vcp" plus the two-digit code.
        Assert.Equal(["set brightness mon_a 30", "set vcp10 mon_a 20", "set vcp12 mon_a 80", "get brightness mon_a"], monitors.Calls);
        Assert.Equal(30u, read);
        Assert.False(chill.IsActive);
        Assert.Equal(0, chill.PendingRestorationCount);
    }

    [Fact]
    public void Authorization_scopes_set_and_restore_the_flow_state_once()
    {
        var chill = new ChillBrightnessControlService(new FakeMonitors());

        // Scopes nest like a stack: each Enter sets the flag, and disposing restores the value
        // from before it. The second inner.Dispose inside a newer scope changes nothing, and
        // disposing outer returns to the initial false.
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

        // Success counts as applied, Skipped as skipped, and TimedOut as a failure, one each.
        Assert.Equal((1, 1, 1), (result.AppliedCount, result.SkippedCount, result.FailureCount));
    }
}
