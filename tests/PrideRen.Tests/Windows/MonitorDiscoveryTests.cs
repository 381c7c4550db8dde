/*
 * Tests WindowsMonitorDiscoveryService's cache and its static decision helpers. These choose the
 * detection and probe mode, decide which feature codes to keep, merge a transient snapshot with
 * earlier good ones, and decide when an internal panel's brightness is reused.
 */
using PrideRen.Core.Models;
using PrideRen.Windows.Monitors;

namespace PrideRen.Tests.Windows;

public class MonitorDiscoveryTests
{
    [Fact]
    public void PrimedSnapshotsAreFoundByIdAndOnlyCompleteOnesAreCached()
    {
        var log = new ListLog();
        var discovery = new WindowsMonitorDiscoveryService(log, new DdcOperationCoordinator(log), new AppSettings(), new WindowsMonitorBrightnessService(log));
        // mon_b lacks raw capabilities and mon_c is a transient diagnostic, so only mon_a is
        // complete.
        discovery.PrimeCache([
            TestMonitors.Snapshot("mon_a"),
            TestMonitors.Snapshot("mon_b", physicalIndex: 1, rawCapabilities: null),
            TestMonitors.Snapshot("mon_c", route: @"\\.\DISPLAY2", transient: true)]);

        // Lookup ignores case and still finds the incomplete mon_b, while the listing below holds
        // only mon_a.
        Assert.True(discovery.TryGetCachedSnapshot("MON_B", out var b));
        Assert.Equal(1, b.PhysicalIndex);
        Assert.Equal(["mon_a"], discovery.GetCachedSnapshots().Select(s => s.Identity.StableId));
    }

    [Theory]
    [InlineData(MonitorDetectionMode.FullRefresh, "A", "A", MonitorDetectionMode.FullRefresh)]
    [InlineData(MonitorDetectionMode.MatchingSinglePass, "A", "a", MonitorDetectionMode.MatchingSinglePass)]
    [InlineData(MonitorDetectionMode.MatchingSinglePass, "A", "A,B", MonitorDetectionMode.FullRefresh)]
    [InlineData(MonitorDetectionMode.MatchingSinglePass, "", "A,B", MonitorDetectionMode.MatchingSinglePass)]
    public void ChangedRouteSetForcesFullRefresh(MonitorDetectionMode requested, string previous, string current, MonitorDetectionMode expected)
        => Assert.Equal(expected, WindowsMonitorDiscoveryService.ResolveDetectionMode(
            requested,
            previous.Split(',', StringSplitOptions.RemoveEmptyEntries),
            current.Split(',', StringSplitOptions.RemoveEmptyEntries)));

    [Fact]
    public void RouteWithoutCacheIsProbedFully()
    {
        // A route with no cached snapshot is probed fully even when a single pass was asked for.
        Assert.Equal(MonitorDetectionMode.FullRefresh, WindowsMonitorDiscoveryService.ResolveProbeMode(MonitorDetectionMode.MatchingSinglePass, null));
        Assert.Equal(MonitorDetectionMode.MatchingSinglePass, WindowsMonitorDiscoveryService.ResolveProbeMode(MonitorDetectionMode.MatchingSinglePass, TestMonitors.Snapshot("a")));
    }

    [Fact]
    public void EnabledFeaturesAreLimitedToAdvertisedOnesButBrightnessIsKept()
        => Assert.Equal(new byte[] { 0x10, 0x12 }, WindowsMonitorDiscoveryService.FilterFeatureCodes([0x12, 0x62], new HashSet<byte> { 0x12 }).Order());

    [Fact]
    public void TransientSnapshotKeepsLastGoodReadingAndVanishedRoutesAreDropped()
    {
        var good = TestMonitors.Snapshot("mon_a", brightness: 40);
        var gone = TestMonitors.Snapshot("mon_b", route: @"\\.\DISPLAY2");
        // The fresh reading has no brightness. The merged snapshot keeps 40 from the good one and
        // carries the diagnostic text.
        var transient = WindowsMonitorDiscoveryService.MergeDiagnosticSnapshot(good, TestMonitors.Snapshot("mon_a", brightness: null), "no answer");

        // Only route \\.\DISPLAY1 index 0 still exists, so mon_b on DISPLAY2 is dropped. The
        // transient snapshot does not replace the good one, which is returned as the same
        // instance.
        var merged = WindowsMonitorDiscoveryService.MergeSnapshotsByRoute([good, gone], [transient], new HashSet<string> { @"\\.\DISPLAY1|0" });

        Assert.True(transient.IsTransientDiagnostic);
        Assert.Equal(40u, transient.Brightness);
        Assert.Equal("no answer", transient.Capabilities.Diagnostic);
        Assert.Same(good, Assert.Single(merged.Values));
    }

    [Theory]
    [InlineData(true, 3, true)]
    [InlineData(true, 4, false)]
    [InlineData(false, 1, false)]
    public void InternalBrightnessIsReusedOnlyForTransientFailuresWithinBudget(bool transient, int attempts, bool reused)
    {
        var cached = TestMonitors.Snapshot("panel", isInternal: true, backend: MonitorBrightnessBackend.Windows, brightness: 60);
        var current = TestMonitors.Snapshot("panel", isInternal: true, backend: MonitorBrightnessBackend.Unsupported, brightness: null);

        // Reuse needs a transient failure and at most 3 attempts. At 3 attempts the cached 60 is
        // reused, 4 is over budget, and a non-transient failure is never reused.
        var result = WindowsMonitorDiscoveryService.ReuseInternalBrightness(current, cached, transient, attempts, 3);

        Assert.Equal(reused, result is { Brightness: 60 });
    }
}
