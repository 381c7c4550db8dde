/*
 * Tests display topology changes through a fake CCD layer that serves a fixed topology of three
 * screens and records every SetDisplayConfig call. WindowsDisplayTopologyService and
 * PrimaryDisplayService are expected to validate a change before applying it. TopologyPlanner maps
 * monitor profiles to paths by device path. The last tests pin down how a path's mode indices,
 * display keys and flag builders behave.
 */
using App.Displays;
using Brightness.Backends;
using DisplayInfo.Query;
using PrideRen.Core.Models;
using PrideRen.Windows.Monitors;

namespace PrideRen.Tests.Windows;

public class DisplayTopologyTests
{
    /// <summary>
    /// Path flag values used in the fixtures: Active marks a path as on, and VirtualModes selects
    /// the union form of the mode indices.
    /// </summary>
    private const uint Active = 0x1;
    private const uint VirtualModes = 0x8;

    /// <summary>A CCD layer over fixed paths: records every apply, answers target names by target id.</summary>
    private sealed class FakeDisplayConfig(DisplayConfiguration topology) : IDeviceEnumerator
    {
        public List<(DisplayPath[] Paths, DISPLAYCONFIG_MODE_INFO[]? Modes, uint Flags)> Applied { get; } = [];
        /// <summary>
        /// Returns copies of both arrays, so changes the service makes to a queried topology do not
        /// alter what later queries return.
        /// </summary>
        public DisplayConfiguration QueryDisplayConfig(uint flags) => topology with { Paths = [.. topology.Paths], Modes = [.. topology.Modes] };
        /// <summary>
        /// Source 0 is named \\.\DISPLAY1 and source 1 \\.\DISPLAY2, which the primary display test
        /// relies on.
        /// </summary>
        public DISPLAYCONFIG_SOURCE_DEVICE_NAME? GetSourceName(DisplayPath path) => new DISPLAYCONFIG_SOURCE_DEVICE_NAME { Name = $@"\\.\DISPLAY{path.SourceInfo.Id + 1}" };
        public DISPLAYCONFIG_TARGET_DEVICE_NAME? GetTargetName(DisplayPath path) => new DISPLAYCONFIG_TARGET_DEVICE_NAME { MonitorFriendlyDeviceName = $"Screen {path.TargetInfo.Id}", MonitorDevicePath = DevicePath(path.TargetInfo.Id) };
        /// <summary>
        /// Both overloads record the call and return 0, which the service takes as success.
        /// </summary>
        public int SetDisplayConfig(DisplayPath[] paths, DISPLAYCONFIG_MODE_INFO[] modes, uint flags) { Applied.Add((paths, modes, flags)); return 0; }
        public int SetDisplayConfig(DisplayPath[] paths, uint flags) { Applied.Add((paths, null, flags)); return 0; }
    }

    /// <summary>
    /// Builds the device path for a target id; profiles find their screen by comparing against it.
    /// </summary>
    private static string DevicePath(uint targetId) => $@"\\?\DISPLAY#ABC{targetId}#1&2&UID{targetId}#{{e6f07b5f}}";

    /// <summary>
    /// Every path shares adapter LowPart 7, and the desktop mode index is left at uint.MaxValue.
    /// </summary>
    private static DisplayPath Path(uint sourceId, uint targetId, uint flags, uint sourceMode, uint targetMode, bool available = true)
    {
        var path = new DisplayPath { Flags = flags };
        path.SourceInfo.AdapterId = new LUID { LowPart = 7 };
        path.SourceInfo.Id = sourceId;
        path.TargetInfo.AdapterId = new LUID { LowPart = 7 };
        path.TargetInfo.Id = targetId;
        path.TargetInfo.TargetAvailable = available;
        path.SetModeIndices(sourceMode, targetMode, uint.MaxValue);
        return path;
    }

    private static DISPLAYCONFIG_MODE_INFO SourceMode(uint sourceId, int x)
    {
        var mode = new DISPLAYCONFIG_MODE_INFO { InfoType = 1, Id = sourceId, AdapterId = new LUID { LowPart = 7 } };
        mode.SourceMode.Position.X = x;
        return mode;
    }

    private static DISPLAYCONFIG_MODE_INFO TargetMode(uint targetId) => new() { InfoType = 2, Id = targetId, AdapterId = new LUID { LowPart = 7 } };

    /// <summary>Screen 10 (primary, at the origin) and screen 11 to its right are on; screen 12 is off.</summary>
    private static DisplayConfiguration TwoActiveOneOff() => new(
        [Path(0, 10, Active, 0, 1), Path(1, 11, Active, 2, 3), Path(2, 12, VirtualModes, uint.MaxValue, uint.MaxValue)],
        [SourceMode(0, 0), TargetMode(10), SourceMode(1, 1920), TargetMode(11)]);

    /// <summary>
    /// b's path is lower-cased, so it matches only if path comparison ignores case. The profiles
    /// map a to target 10, b to 11 and c to 12.
    /// </summary>
    private static MonitorProfile[] Profiles() =>
    [
        new() { StableId = "a", LastKnownDisplayPath = DevicePath(10) },
        new() { StableId = "b", LastKnownDisplayPath = DevicePath(11).ToLowerInvariant() },
        new() { StableId = "c", LastKnownDisplayPath = DevicePath(12) },
    ];

    [Fact]
    public async Task DisablingThePrimaryValidatesThenAppliesTheRestWithTheNextScreenAtTheOrigin()
    {
        var api = new FakeDisplayConfig(TwoActiveOneOff());
        var service = new WindowsDisplayTopologyService(api);

        // Disables a, the primary screen at the origin, which leaves only b on.
        var result = await service.ApplyAsync(new WindowsDisplayTopologyMutation([], ["a"]), Profiles());

        Assert.True(result.Applied);
        Assert.Equal(["b"], result.ExpectedActiveMonitorIds);
        Assert.Equal("b", result.ExpectedPrimaryMonitorId);
        // Masked with 0xC0, the two calls carry 0x40 and then 0x80: the change is validated first
        // and then applied.
        Assert.Equal([0x40u, 0x80u], api.Applied.Select(call => call.Flags & 0xC0));
        var (paths, modes, _) = api.Applied[1];
        Assert.Equal(11u, Assert.Single(paths).TargetInfo.Id);
        // The remaining path's mode indices are rewritten from 2 and 3 to 0 and 1. Its source
        // moves from x 1920 to 0, and only its two modes are sent.
        Assert.Equal((0u, 1u), (paths[0].SourceModeIndex, paths[0].TargetModeIndex));
        Assert.Equal(0, modes![0].SourceMode.Position.X);
        Assert.Equal(2, modes.Length);
    }

    [Fact]
    public async Task EnablingSendsASuppliedTopologyWithoutModes()
    {
        var api = new FakeDisplayConfig(TwoActiveOneOff());

        // Enables c, the screen that is off, while a and b stay on.
        var result = await new WindowsDisplayTopologyService(api).ApplyAsync(new WindowsDisplayTopologyMutation(["c"], []), Profiles());

        Assert.True(result.Applied);
        // The final call sends paths without modes and sets flag 0x10. All three paths come back
        // active, in their original order.
        var (paths, modes, flags) = api.Applied[^1];
        Assert.Null(modes);
        Assert.NotEqual(0u, flags & 0x10);
        Assert.All(paths, path => Assert.True(path.IsActive));
        Assert.Equal([10u, 11u, 12u], paths.Select(path => path.TargetInfo.Id));
        // Screen 12 had no modes, so its source mode index stays unset, while its clone group id
        // is assigned.
        Assert.Equal(uint.MaxValue, paths[2].SourceModeIndex);
        Assert.NotEqual(ushort.MaxValue, paths[2].SourceInfo.ModeInfo.CloneGroupId);
    }

    [Fact]
    public void RequestsThatWouldLeaveNoScreenOrNameAnUnknownMonitorAreBlocked()
    {
        var topology = TwoActiveOneOff();
        var api = new FakeDisplayConfig(topology);

        // Disabling both active screens would leave none on, so it is Blocked. An id that has no
        // profile is Unsupported.
        var none = TopologyPlanner.ApplyMutation(topology, api, Profiles(), new WindowsDisplayTopologyMutation([], ["a", "b"]));
        var unknown = TopologyPlanner.ApplyMutation(topology, api, Profiles(), new WindowsDisplayTopologyMutation([], ["zz"]));

        Assert.False(none.Success);
        Assert.Equal(MonitorOperationStatus.Blocked, Assert.Single(none.OperationResults).Status);
        Assert.False(unknown.Success);
        Assert.Equal(MonitorOperationStatus.Unsupported, Assert.Single(unknown.OperationResults).Status);
    }

    [Fact]
    public void BlankIdsInARequestAreIgnored()
    {
        var topology = TwoActiveOneOff();
        var api = new FakeDisplayConfig(topology);

        // Blank and whitespace ids, including the empty third argument, are skipped. Both requests
        // succeed as if only b, or only c, were named.
        var disable = TopologyPlanner.ApplyMutation(topology, api, Profiles(), new WindowsDisplayTopologyMutation([], ["b", " "], ""));
        var enable = TopologyPlanner.ApplyMutation(topology, api, Profiles(), new WindowsDisplayTopologyMutation(["c", ""], [" "]));

        Assert.True(disable.Success);
        Assert.True(enable.Success);
    }

    [Fact]
    public void InventoryReportsStateAndMarksProfilesSharingAPathAmbiguous()
    {
        // a2 shares a's device path, so target 10 cannot be tied to a single profile.
        var profiles = Profiles().Append(new MonitorProfile { StableId = "a2", LastKnownDisplayPath = DevicePath(10) }).ToArray();

        var inventory = TopologyPlanner.BuildTopologyInventory(TwoActiveOneOff(), new FakeDisplayConfig(TwoActiveOneOff()), profiles);

        var byId = inventory.Targets.ToDictionary(target => target.MonitorId);
        Assert.Equal(WindowsDisplayTopologyAvailability.Ambiguous, byId["a"].Availability);
        Assert.Equal(WindowsDisplayTopologyAvailability.Active, byId["b"].Availability);
        Assert.Equal(WindowsDisplayTopologyAvailability.InactiveAvailable, byId["c"].Availability);
        // a is on but ambiguous, so only b is listed as active.
        Assert.Equal(["b"], inventory.ActiveMonitorIds);
    }

    [Fact]
    public async Task PrimaryDisplayMovesTheChosenScreenToTheOrigin()
    {
        var api = new FakeDisplayConfig(TwoActiveOneOff());
        // b's route, \\.\DISPLAY2, is source 1, which drives screen 11.
        var target = TestMonitors.Snapshot("b", route: @"\\.\DISPLAY2");

        var result = await new PrimaryDisplayService(api).SetPrimaryAsync(target, [target]);

        Assert.True(result.IsSuccess);
        Assert.Equal([0x40u, 0x80u], api.Applied.Select(call => call.Flags & 0xC0));
        var modes = api.Applied[1].Modes!;
        // b's source mode moves to x 0, and a's shifts by b's former offset to -1920. Modes 0 and
        // 2 hold the source modes of a and b.
        Assert.Equal((-1920, 0), (modes[0].SourceMode.Position.X, modes[2].SourceMode.Position.X));
    }

    [Theory]
    [InlineData(false, 0u, 1u, 0xFFFFu)]
    [InlineData(true, 3u, uint.MaxValue, 2u)]
    public void ModeIndicesFollowThePathsUnionForm(bool virtualModes, uint source, uint target, uint desktop)
    {
        // Without VirtualModes, the desktop index reads as uint.MaxValue even though 0xFFFF was
        // passed. With it, uint.MaxValue is passed as the target index and desktop index 2 reads
        // back.
        var path = new DisplayPath { Flags = virtualModes ? VirtualModes : 0 };
        path.SetModeIndices(source, target, desktop);

        Assert.Equal(source, path.SourceModeIndex);
        Assert.Equal(target, path.TargetModeIndex);
        Assert.Equal(virtualModes ? desktop : uint.MaxValue, path.DesktopModeIndex);
    }

    [Fact]
    public void DisplayKeyFollowsTheTargetAndIdentityTheSource()
    {
        // Two clone paths share source 0 but drive targets 10 and 11. The identity follows the
        // source, so it matches; the key follows the target, so it differs.
        var clone1 = Path(0, 10, Active, 0, 1);
        var clone2 = Path(0, 11, Active, 0, 2);

        Assert.Equal(DisplayIdentity.FromPath(clone1), DisplayIdentity.FromPath(clone2));
        Assert.NotEqual(DisplayKey.FromPath(clone1), DisplayKey.FromPath(clone2));
    }

    [Fact]
    public void TopologyFlagsPassTheSuppliedTopologyCheckAndModeFlagsDoNot()
    {
        // Topology flags built with both options set pass the check, while flags from
        // BuildApplyFlags throw ArgumentException.
        DisplayConfigProvider.ValidateFlags(DisplayConfig.BuildTopologyFlags(true, true));
        Assert.Throws<ArgumentException>(() => DisplayConfigProvider.ValidateFlags(DisplayConfig.BuildApplyFlags(true)));
    }
}
