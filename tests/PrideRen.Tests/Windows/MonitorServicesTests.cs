/*
 * Tests internal panel brightness over WMI, using fake WMI rows, along with the backend and
 * percentage rules around it. WindowsMonitorBrightnessService picks the row whose instance name
 * matches the panel's device path. MonitorControlService sends set and get calls for a primed
 * panel snapshot to that service, and DDC features on such a panel report Unsupported.
 */
using Brightness.Backends;
using PrideRen.Core.Models;
using PrideRen.Windows.Monitors;

namespace PrideRen.Tests.Windows;

public class MonitorServicesTests
{
    /// <summary>
    /// The device path whose hardware id and instance id the WMI instance names are compared with.
    /// </summary>
    private const string PanelPath = @"\\?\DISPLAY#BOE0900#4&1a2b&0&UID265988#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";

    /// <summary>
    /// Answers only CurrentBrightness, as a byte, and throws for any other property. Each method
    /// call is recorded with its arguments, and its second argument becomes the new level.
    /// </summary>
    private sealed class FakeRow(string instance, bool active, uint level) : IWmiRow
    {
        public List<object[]> Calls { get; } = [];
        public uint Level { get; private set; } = level;
        public string InstanceName => instance;
        public bool Active => active;
        public object GetProperty(string name) => name == "CurrentBrightness" ? (byte)Level : throw new ArgumentException(name);
        public object InvokeMethod(string name, object[] args)
        {
            Calls.Add([name, .. args]);
            Level = Convert.ToUInt32(args[1]);
            return 0;
        }
        public void Dispose() { }
    }

    private sealed class FakeWmi(params FakeRow[] rows) : IWmiRowSource
    {
        /// <summary>
        /// Returns every row for any query, so the service must pick the panel's row by instance
        /// name.
        /// </summary>
        public IEnumerable<IWmiRow> Query(string wqlQuery) => rows;
    }

    [Fact]
    public async Task InternalPanelBrightnessIsSetAndReadThroughWmi()
    {
        var log = new ListLog();
        var panel = new FakeRow(@"DISPLAY\BOE0900\4&1a2b&0&UID265988_0", true, 70);
        var other = new FakeRow(@"DISPLAY\SDC4141\4&99&0&UID1_0", true, 10);
        // The row that does not match comes first, so picking a row by its order would fail.
        var brightness = new WindowsMonitorBrightnessService(log, new FakeWmi(other, panel));
        var discovery = new WindowsMonitorDiscoveryService(log, new DdcOperationCoordinator(log), new AppSettings(), brightness);
        discovery.PrimeCache([TestMonitors.Snapshot("mon_panel", isInternal: true, backend: MonitorBrightnessBackend.Windows, displayPath: PanelPath)]);
        var control = new MonitorControlService(discovery, new DdcOperationCoordinator(log), log, () => 5000, brightness);

        // The id is matched ignoring case, and 140 is capped to 100.
        var set = await control.SetBrightnessAsync("MON_PANEL", 140);
        var (read, value) = await control.GetBrightnessAsync("mon_panel");

        Assert.True(set.IsSuccess);
        // Only the matching row is written, with level 100 as the second argument.
        Assert.Equal(["WmiSetBrightness", 1u, (byte)100], panel.Calls.Single());
        Assert.Empty(other.Calls);
        Assert.True(read.IsSuccess);
        // The read goes through CurrentBrightness on the same row and returns the level just set.
        Assert.Equal(100u, value);
    }

    [Fact]
    public async Task FeatureCallsOnAPanelWithoutDdcAreUnsupported()
    {
        var log = new ListLog();
        var discovery = new WindowsMonitorDiscoveryService(log, new DdcOperationCoordinator(log), new AppSettings(), new WindowsMonitorBrightnessService(log, new FakeWmi()));
        discovery.PrimeCache([TestMonitors.Snapshot("mon_panel", isInternal: true, backend: MonitorBrightnessBackend.Windows)]);
        var control = new MonitorControlService(discovery, new DdcOperationCoordinator(log), log, () => 5000);

        // The panel uses the Windows backend, so feature and input calls report Unsupported.
        Assert.Equal(MonitorOperationStatus.Unsupported, (await control.SetFeatureAsync("mon_panel", 0x12, 50)).Status);
        Assert.Equal(MonitorOperationStatus.Unsupported, (await control.GetInputAsync("mon_panel")).Result.Status);
    }

    [Theory]
    [InlineData(@"DISPLAY\BOE0900\4&1a2b&0&UID265988_0", PanelPath, true)]
    [InlineData(@"display\boe0900\4&1A2B&0&UID265988_1", PanelPath, true)]
    [InlineData(@"DISPLAY\BOE0900\4&1a2b&0&UID2659_0", PanelPath, false)]
    [InlineData(@"DISPLAY\BOE0900\4&1a2b&0&UID265988_0", "", false)]
    public void WmiInstanceBelongsToThePanelWithTheSameHardwareAndInstanceIds(string instance, string path, bool expected)
        => Assert.Equal(expected, WindowsMonitorBrightnessService.MatchesDisplayPath(instance, path));

    [Fact]
    public void PanelWithoutWmiInstanceIsUnsupportedAndWmiFailureIsTransient()
    {
        var log = new ListLog();
        // No matching row means unsupported but not transient, while a COMException from the query
        // is transient.
        var none = new WindowsMonitorBrightnessService(log, new FakeWmi()).Read("p", PanelPath);
        var failing = new WindowsMonitorBrightnessService(log, new ThrowingWmi()).Read("p", PanelPath);

        Assert.False(none.IsSupported);
        Assert.False(none.Transient);
        Assert.False(failing.IsSupported);
        Assert.True(failing.Transient);
    }

    private sealed class ThrowingWmi : IWmiRowSource
    {
        public IEnumerable<IWmiRow> Query(string wqlQuery) => throw new System.Runtime.InteropServices.COMException("busy");
    }

    [Theory]
    [InlineData(false, false, true, MonitorBrightnessBackend.DdcCi)]
    [InlineData(false, true, false, MonitorBrightnessBackend.Unsupported)]
    [InlineData(true, true, true, MonitorBrightnessBackend.Windows)]
    [InlineData(true, false, true, MonitorBrightnessBackend.Unsupported)]
    public void BackendFollowsPanelKindAndAvailableChannel(bool isInternal, bool wmi, bool ddc, MonitorBrightnessBackend expected)
        => Assert.Equal(expected, BrightnessBackendSelector.SelectBackend(isInternal, wmi, ddc));

    [Theory]
    [InlineData(30u, 60u, 50u)]
    [InlineData(70u, 60u, 100u)]
    [InlineData(1u, 3u, 33u)]
    public void RawReadingMapsToPercentAndBack(uint current, uint maximum, uint percent)
    {
        // Worked: 30 of 60 is 50%, 70 of 60 is capped at 100%, and 1 of 3 is 33%. Going back, 33%
        // of 3 gives 1 and 100% of 60 gives 60, each equal to min(current, maximum).
        Assert.Equal(percent, MonitorControlService.ToPercent(current, maximum));
        Assert.Equal(Math.Min(current, maximum), MonitorControlService.FromPercent(percent, maximum));
    }

    [Fact]
    public void ZeroMaximumHasNoPercentage()
    {
        // A zero maximum yields null in both directions instead of a division by zero.
        Assert.Null(MonitorControlService.ToPercent(5, 0));
        Assert.Null(MonitorControlService.FromPercent(5, 0));
    }
}
