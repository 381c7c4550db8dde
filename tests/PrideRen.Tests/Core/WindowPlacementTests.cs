/*
 * Drives WindowPlacementService and WindowPlacementSnapshotCapturer against an in-memory backend.
 * The backend reports two side-by-side work areas and records every Move, and it can be told to
 * report a different work area on each read. Each apply test builds a preset of WindowPlacement
 * entries and runs ApplyAsync against two monitor snapshots whose display paths match the
 * backend's geometry. It then checks the status of each entry and the exact rectangles moved to. A
 * fake launcher adds a window to the backend when it starts an application, so the service can
 * find that window after launching. The capture tests go the other way, turning the backend's
 * windows into one placement per application.
 */
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class WindowPlacementTests
{
    /// <summary>
    /// Paths sit under the temp directory so they are absolute on any test host; the tests below
    /// expect an upper-cased copy of a path to match the same executable.
    /// </summary>
    private static readonly string Editor = Path.Combine(Path.GetTempPath(), "apps", "Editor.exe");
    private static readonly string Browser = Path.Combine(Path.GetTempPath(), "apps", "Browser.exe");
    /// <summary>
    /// Rectangles read as left, top, right, bottom: the left half of RightScreen comes out as 1920
    /// to 2880, half of its 1920-pixel width, which only fits if the third value is the right edge.
    /// </summary>
    private static readonly WindowPlacementRect LeftScreen = new(0, 0, 1920, 1040);
    private static readonly WindowPlacementRect RightScreen = new(1920, 0, 3840, 1040);

    private sealed class FakeBackend : IWindowPlacementBackend
    {
        /// <summary>
        /// The display paths here tie each work area to the monitor snapshot with the same path,
        /// path-a to mon_a and path-b to mon_b.
        /// </summary>
        public List<WindowPlacementGeometry> Geometry { get; } =
        [
            new("mon_a", "path-a", LeftScreen),
            new("mon_b", "path-b", RightScreen),
        ];

        public List<WindowPlacementWindow> Windows { get; } = [];
        public List<(IntPtr Handle, WindowPlacementRect Bounds)> Moves { get; } = [];
        public bool Shifting { get; set; }
        public int Reads { get; private set; }

        // A shifting backend reports a different work area on every read.
        public IReadOnlyList<WindowPlacementGeometry> ReadGeometry()
        {
            // Reads counts every call, shifting or not, so a test can check how often the service
            // sampled geometry.
            var read = ++Reads;
            // With Shifting set, Top takes the running read count, so no two reads agree and the
            // geometry never looks settled.
            return Geometry.Select(item => Shifting ? item with { WorkArea = item.WorkArea with { Top = read } } : item).ToArray();
        }
        public IReadOnlyList<WindowPlacementWindow> EnumerateAllEligibleWindows() => Windows.ToArray();
        /// <summary>
        /// The path argument is ignored and every window comes back, so matching a window to its
        /// placement's executable is left to the service.
        /// </summary>
        public IReadOnlyList<WindowPlacementWindow> FindEligibleWindows(string normalizedExecutablePath) => Windows.ToArray();
        /// <summary>
        /// Windows never go stale here, so revalidation never drops one.
        /// </summary>
        public WindowPlacementWindow? RevalidateWindow(WindowPlacementWindow window, string normalizedExecutablePath) => window;

        public WindowPlacementNativeResult RestoreToNormal(WindowPlacementWindow window, string normalizedExecutablePath) =>
            new(WindowPlacementNativeStatus.Success, "restored");

        public WindowPlacementNativeResult Move(WindowPlacementWindow window, string normalizedExecutablePath, WindowPlacementRect bounds)
        {
            // Moves keeps call order, which lets the tests compare the full list of handle and
            // rectangle pairs.
            Moves.Add((window.Handle, bounds));
            return new(WindowPlacementNativeStatus.Success, "moved");
        }
    }

    private sealed class FakeLauncher(FakeBackend backend, bool starts) : IApplicationLauncher
    {
        public List<string> Launched { get; } = [];

        public ApplicationLaunchResult TryLaunch(string normalizedExecutablePath)
        {
            Launched.Add(normalizedExecutablePath);
            if (starts)
                backend.Windows.Add(new WindowPlacementWindow(9, 90, normalizedExecutablePath));
            return new ApplicationLaunchResult(starts, starts ? "started" : "launch refused");
        }
    }

    /// <summary>
    /// Stable ids mon_a and mon_b pair with the backend geometry through their display paths.
    /// </summary>
    private static readonly MonitorSnapshot[] Monitors =
    [
        Snapshots.Monitor("mon_a", displayPath: "path-a"),
        Snapshots.Monitor("mon_b", displayPath: "path-b"),
    ];

    private static WindowPlacementService Service(FakeBackend backend, IApplicationLauncher? launcher = null) =>
        new(backend, delayAsync: static (_, _) => Task.CompletedTask, applicationLauncher: launcher);

    private static WindowPlacement Placement(string name, string path, string display = "mon_b", string zone = WindowPlacementZones.LeftHalf, bool launch = false) =>
        new() { ApplicationName = name, ExecutablePath = path, DisplayStableId = display, Zone = zone, LaunchIfMissing = launch };

    private static Preset With(params WindowPlacement[] placements) => new() { WindowPlacements = [.. placements] };

    [Fact]
    public async Task ApplyAsync_moves_the_application_window_into_its_zone_on_the_chosen_display()
    {
        var backend = new FakeBackend();
        backend.Windows.Add(new WindowPlacementWindow(1, 10, Editor));

        var result = await Service(backend).ApplyAsync(With(Placement("editor", Editor)), Monitors);

        Assert.True(result.IsSuccess);
        Assert.Equal(WindowPlacementResultStatus.Success, Assert.Single(result.Results).Status);
        // LeftHalf of RightScreen: left 1920 plus half of the 1920 width gives a right edge of
        // 2880, at full height 0 to 1040.
        Assert.Equal([((IntPtr)1, new WindowPlacementRect(1920, 0, 2880, 1040))], backend.Moves);
    }

    [Fact]
    public async Task Invalid_zone_duplicate_identity_absent_display_and_ambiguous_windows_are_not_moved()
    {
        var backend = new FakeBackend();
        backend.Windows.Add(new WindowPlacementWindow(1, 10, Editor));
        backend.Windows.Add(new WindowPlacementWindow(2, 20, Browser));
        backend.Windows.Add(new WindowPlacementWindow(3, 21, Browser));

        var result = await Service(backend).ApplyAsync(
            With(
                Placement("zone", Editor, zone: "LeftHalf"),
                Placement("first", Editor, zone: WindowPlacementZones.FullWorkArea),
                Placement("duplicate", Editor.ToUpperInvariant()),
                Placement("absent", Path.Combine(Path.GetTempPath(), "Other.exe"), display: "mon_gone"),
                Placement("two windows", Browser.ToUpperInvariant(), display: "mon_a")),
            Monitors);

        var statuses = result.Results.ToDictionary(entry => entry.ApplicationName, entry => entry.Status);
        Assert.Equal(WindowPlacementResultStatus.Skipped, statuses["zone"]);
        Assert.Equal(WindowPlacementResultStatus.Success, statuses["first"]);
        Assert.Equal(WindowPlacementResultStatus.Skipped, statuses["duplicate"]);
        Assert.Equal(WindowPlacementResultStatus.Skipped, statuses["absent"]);
        Assert.Equal(WindowPlacementResultStatus.Partial, statuses["two windows"]);
        Assert.True(result.HasPartialFailure);
        // Only "first" moves anything: FullWorkArea on mon_b is RightScreen itself.
        Assert.Equal([((IntPtr)1, RightScreen)], backend.Moves);
    }

    [Theory]
    [InlineData(true, WindowPlacementResultStatus.Success, "moved")]
    [InlineData(false, WindowPlacementResultStatus.Partial, "launch refused")]
    public async Task A_missing_application_is_launched_and_placed_once_its_window_is_stable(
        bool starts, WindowPlacementResultStatus status, string message)
    {
        // No window exists before launch, so the entry can only succeed through the launcher.
        var backend = new FakeBackend();
        var launcher = new FakeLauncher(backend, starts);
        var service = Service(backend, launcher);

        var result = await service.ApplyAsync(With(Placement("editor", Editor, zone: WindowPlacementZones.RightHalf, launch: true)), Monitors);

        var entry = Assert.Single(result.Results);
        Assert.Equal((status, message), (entry.Status, entry.Message));
        Assert.Equal([Editor], launcher.Launched);
        // RightHalf of RightScreen runs from 2880 to 3840; when the launch is refused Moves stays
        // empty and the comparison is false.
        Assert.Equal(starts, backend.Moves.SequenceEqual([((IntPtr)9, new WindowPlacementRect(2880, 0, 3840, 1040))]));
        // The attempt count is back to zero whether the launch started or not.
        Assert.Equal(0, service.ActiveLaunchAttemptCount);
    }

    [Fact]
    public async Task A_stale_plan_or_unsettled_geometry_moves_nothing()
    {
        var backend = new FakeBackend();
        backend.Windows.Add(new WindowPlacementWindow(1, 10, Editor));
        var preset = With(Placement("editor", Editor));

        // isCurrent returning false marks the plan as superseded before anything moves.
        var stale = await Service(backend).ApplyAsync(preset, Monitors, isCurrent: () => false);
        // From here on, every geometry read disagrees with the one before.
        backend.Shifting = true;
        var unsettled = await Service(backend).ApplyAsync(preset, Monitors);

        Assert.True(stale.WasSuperseded);
        Assert.Equal(WindowPlacementResultStatus.Skipped, Assert.Single(stale.Results).Status);
        Assert.Equal(WindowPlacementResultStatus.Skipped, Assert.Single(unsettled.Results).Status);
        // Six geometry reads across both runs; any change in how often the service samples
        // geometry shows up here.
        Assert.Equal(6, backend.Reads);
        Assert.Empty(backend.Moves);
    }

    [Fact]
    public void Capture_records_each_application_once_with_its_display_and_zone()
    {
        var backend = new FakeBackend();
        backend.Windows.AddRange(
        [
            new WindowPlacementWindow(1, 10, Editor, CurrentBounds: new(0, 0, 900, 1000)),
            new WindowPlacementWindow(2, 10, Editor, CurrentBounds: new(1000, 0, 1900, 1000)),
            new WindowPlacementWindow(3, 20, Browser, IsMaximized: true, CurrentBounds: new(1900, -8, 3848, 1048)),
            new WindowPlacementWindow(4, 30, "", Title: " Demo ", CurrentBounds: new(3000, 0, 3800, 1000), ApplicationUserModelId: "Demo.App!Main"),
            new WindowPlacementWindow(5, 40, Path.Combine(Path.GetTempPath(), "Hidden.exe"), IsMinimized: true, CurrentBounds: new(0, 0, 500, 500)),
        ]);

        var captured = WindowPlacementSnapshotCapturer.Capture(backend, Monitors);

        Assert.Equal(
        [
            ("Editor", "mon_a", WindowPlacementZones.LeftHalf, WindowPlacementIdentityKind.ExactPath),
            ("Browser", "mon_b", WindowPlacementZones.FullWorkArea, WindowPlacementIdentityKind.ExactPath),
            ("Demo", "mon_b", WindowPlacementZones.RightHalf, WindowPlacementIdentityKind.PackagedAumid),
        ],
        captured.Select(entry => (entry.ApplicationName, entry.DisplayStableId, entry.Zone, entry.Identity.Kind)));
        // Packaged identities get an "aumid:" prefix on their stable key.
        Assert.Equal("aumid:Demo.App!Main", captured[2].Identity.StableKey);
    }

    [Fact]
    public void Capture_falls_back_to_monitor_bounds_when_the_backend_reads_no_geometry()
    {
        var backend = new FakeBackend();
        // With no geometry, the work area falls back to the monitor's own bounds.
        backend.Geometry.Clear();
        backend.Windows.Add(new WindowPlacementWindow(1, 10, Editor, CurrentBounds: new(2000, 100, 2600, 700)));
        MonitorSnapshot[] monitors = [Snapshots.Monitor("mon_b", displayPath: "path-b", bounds: new DisplayBounds(1920, 0, 3840, 1080))];

        var entry = Assert.Single(WindowPlacementSnapshotCapturer.Capture(backend, monitors));

        // The window spans 2000 to 2600, which lies in the left half of 1920 to 3840; that range
        // splits at 2880.
        Assert.Equal(("mon_b", WindowPlacementZones.LeftHalf), (entry.DisplayStableId, entry.Zone));
    }
}
