/*
 * Tests the Windows window-placement backend and the application process provider against
 * in-memory fakes of the process and window APIs. FakeProcesses maps window handles to process ids
 * and ids to application info, with fixed ids for the shell window, the desktop window and the
 * current process. FakeWindows counts move calls, can fail them with a set error code, and can
 * replay queued post-move bounds to stand in for a window that lands off target. The tests cover
 * the move tolerance and retry, skipped or failed moves, matching display paths to monitors for
 * geometry, classifying the foreground window, and listing running applications once per
 * executable.
 */
using Brightness.Backends;
using DisplayInfo.Query;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows.SystemServices;

namespace PrideRen.Tests.Windows;

public class WindowPlacementBackendTests
{
    private const string ToolPath = "/apps/tool.exe";
    private const nint Window = 10;

    /// <summary>
    /// Window 10 belongs to process 100, which runs ToolPath; handle 2 is the shell window and
    /// process 1 is the caller's own process, which the foreground test relies on.
    /// </summary>
    internal sealed class FakeProcesses : IProcessApi
    {
        public Dictionary<nint, uint> WindowProcesses { get; } = new() { [Window] = 100 };
        public Dictionary<uint, ProcessAppInfo> Processes { get; } = new() { [100] = new(ToolPath, "tool", "", "Tool", null) };
        public nint Foreground { get; set; } = Window;
        public uint GetCurrentProcessId() => 1;
        public nint GetForegroundWindow() => Foreground;
        public nint GetShellWindow() => 2;
        public nint GetDesktopWindow() => 3;
        public IReadOnlyList<nint> EnumerateWindows() => [.. WindowProcesses.Keys];
        public bool IsValidWindow(nint windowHandle) => true;
        public bool TryGetWindowProcessId(nint windowHandle, out uint processId) => WindowProcesses.TryGetValue(windowHandle, out processId);
        public bool TryOpenProcess(uint processId, out ProcessAppInfo process) => Processes.TryGetValue(processId, out process!);
        public bool TryOpenExecutable(string executablePath, out ExecutableAppInfo executable) { executable = new(null, null); return false; }
    }

    /// <summary>
    /// Defaults to a visible, unowned, responsive, uncloaked window whose title is Tool, so only
    /// the properties a test sets change the outcome.
    /// </summary>
    private sealed class FakeWindows : IWindowQuery
    {
        public WindowPlacementRect Bounds { get; set; } = new(0, 0, 800, 600);
        public Queue<WindowPlacementRect> BoundsAfterMove { get; } = new();
        public int Moves { get; private set; }
        public int MoveError { get; set; }
        public bool Zoomed { get; set; }
        public nint DpiContext { get; set; } = 77;
        public List<WindowRecord> Monitors { get; } = [];
        public Dictionary<string, WindowPlacementRect> WorkAreas { get; } = new(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<WindowRecord> GetMonitors() => Monitors;
        public bool TryGetPlacement(string deviceName, out WindowPlacementRect placement) => WorkAreas.TryGetValue(deviceName, out placement);
        public nint SetThreadDpiAwarenessContext(nint context) => DpiContext;
        public bool IsVisible(nint window) => true;
        public nint GetAncestor(nint window, uint command) => window;
        public nint GetOwner(nint window) => 0;
        public long GetStyle(nint window) => 0;
        public long GetExtendedStyle(nint window) => 0;
        public bool IsHung(nint window) => false;
        public bool TryIsCloaked(nint window, out bool value) { value = false; return true; }
        public bool IsMinimized(nint window) => false;
        public bool IsMaximized(nint window) => Zoomed;
        public bool TryGetTitle(nint window, out string title) { title = "Tool"; return true; }
        public bool TryGetBounds(nint window, out WindowPlacementRect bounds) { bounds = Bounds; return true; }
        public bool TryGetPlacementData(nint window, out WindowPlacementData placement, out int error) { placement = default; error = 0; return true; }
        public bool TrySetPlacementData(nint window, WindowPlacementData placement, out int error) { error = 0; return true; }
        public bool ShowWindow(nint window, int command) => true;
        /// <summary>
        /// Each call counts as a move, even a failed one. With no queued bounds the window lands
        /// exactly where requested.
        /// </summary>
        public bool TrySetBounds(nint window, WindowPlacementRect bounds, out int error)
        {
            Moves++;
            error = MoveError;
            if (MoveError != 0)
                return false;
            Bounds = BoundsAfterMove.Count > 0 ? BoundsAfterMove.Dequeue() : bounds;
            return true;
        }
    }

    private static readonly WindowPlacementRect Target = new(100, 100, 900, 700);

    private static WindowPlacementWindow Candidate() => new(Window, 100, ToolPath);

    /// <summary>
    /// Target is 100,100,900,700. In the first row every coordinate is within two pixels (off by 1,
    /// 1, 2 and 0), so one move succeeds. In the second row 903 is three off, so the move is
    /// retried once and the exact second result succeeds. In the third row both attempts land three
    /// off, so it fails after two moves.
    /// </summary>
    [Theory]
    [InlineData(new[] { 101, 99, 902, 700 }, null, 1, WindowPlacementNativeStatus.Success)]
    [InlineData(new[] { 100, 100, 903, 700 }, new[] { 100, 100, 900, 700 }, 2, WindowPlacementNativeStatus.Success)]
    [InlineData(new[] { 100, 100, 903, 700 }, new[] { 100, 100, 903, 700 }, 2, WindowPlacementNativeStatus.Failed)]
    public void MoveAcceptsBoundsWithinTwoPixelsAndRetriesOnce(int[] first, int[]? second, int moves, WindowPlacementNativeStatus status)
    {
        var windows = new FakeWindows();
        windows.BoundsAfterMove.Enqueue(new(first[0], first[1], first[2], first[3]));
        if (second is not null)
            windows.BoundsAfterMove.Enqueue(new(second[0], second[1], second[2], second[3]));

        var result = new WindowsWindowPlacementBackend(new FakeProcesses(), windows).Move(Candidate(), ToolPath, Target);

        Assert.Equal(status, result.Status);
        Assert.Equal(moves, windows.Moves);
    }

    /// <summary>
    /// A maximized window must be skipped before any move is tried, so Moves stays 0. Error 5 from
    /// the move is the denied case and is reported as Skipped, while any other code such as 1400 is
    /// Failed.
    /// </summary>
    [Fact]
    public void MaximizedWindowIsSkippedAndDeniedMoveIsSkippedButOtherErrorsFail()
    {
        var maximized = new FakeWindows { Zoomed = true };
        var denied = new FakeWindows { MoveError = 5 };
        var broken = new FakeWindows { MoveError = 1400 };

        Assert.Equal(WindowPlacementNativeStatus.Skipped, new WindowsWindowPlacementBackend(new FakeProcesses(), maximized).Move(Candidate(), ToolPath, Target).Status);
        Assert.Equal(0, maximized.Moves);
        Assert.Equal(WindowPlacementNativeStatus.Skipped, new WindowsWindowPlacementBackend(new FakeProcesses(), denied).Move(Candidate(), ToolPath, Target).Status);
        Assert.Equal(WindowPlacementNativeStatus.Failed, new WindowsWindowPlacementBackend(new FakeProcesses(), broken).Move(Candidate(), ToolPath, Target).Status);
    }

    /// <summary>
    /// Paths must match ignoring case and surrounding spaces: "PATH-B" matches both DISPLAY2 and
    /// "path-b " on DISPLAY3, so that ambiguous monitor is dropped. "path-a" matches only DISPLAY1
    /// and is reported with the snapshot's own spelling and DISPLAY1's work area.
    /// </summary>
    [Fact]
    public void GeometryIsReportedOnlyForDisplaysMatchedByOnePath()
    {
        var windows = new FakeWindows();
        windows.Monitors.AddRange([new(@"\\.\DISPLAY1", "PATH-A"), new(@"\\.\DISPLAY2", "PATH-B"), new(@"\\.\DISPLAY3", "path-b ")]);
        windows.WorkAreas[@"\\.\DISPLAY1"] = new(0, 0, 1920, 1040);
        windows.WorkAreas[@"\\.\DISPLAY2"] = new(1920, 0, 3840, 1040);
        var monitors = new[] { TestMonitors.Snapshot("a", displayPath: "path-a"), TestMonitors.Snapshot("b", displayPath: "PATH-B") };

        var geometry = new WindowsWindowPlacementBackend(new FakeProcesses(), windows).ReadGeometry(monitors);

        Assert.Equal(new WindowPlacementGeometry("a", "path-a", new(0, 0, 1920, 1040)), Assert.Single(geometry));
        // When setting the thread DPI awareness context returns 0, no geometry is reported at all.
        Assert.Empty(new WindowsWindowPlacementBackend(new FakeProcesses(), new FakeWindows { DpiContext = 0 }).ReadGeometry(monitors));
    }

    /// <summary>
    /// Each case is made by pointing the foreground at a different handle. Handle 10 maps to the
    /// tool process and is identified. Handle 2 equals GetShellWindow and resolves to no
    /// application. Handle 20 maps to process 1, the current process, and stays unresolved.
    /// </summary>
    [Fact]
    public void ForegroundApplicationIsIdentifiedAndShellOrOwnWindowsAreNot()
    {
        var processes = new FakeProcesses();
        processes.WindowProcesses[20] = 1;
        var provider = new WindowsApplicationProcessProvider(processes);

        var identified = provider.ResolveForegroundApplication();
        processes.Foreground = 2;
        var shell = provider.ResolveForegroundApplication();
        processes.Foreground = 20;
        var own = provider.ResolveForegroundApplication();

        Assert.Equal(ForegroundApplicationResolutionKind.Identified, identified.Kind);
        Assert.Equal(ToolPath, identified.Application!.ExecutablePath);
        Assert.Equal(ForegroundApplicationResolutionKind.ResolvedUnidentified, shell.Kind);
        Assert.Equal(ForegroundApplicationResolutionKind.Unresolved, own.Kind);
    }

    /// <summary>
    /// Windows 10 and 11 both run ToolPath and collapse into one entry named Tool. Process 102 has
    /// a null fourth value, so its name, Another, comes from the fifth value. The expected list is
    /// ordered Another, then Tool.
    /// </summary>
    [Fact]
    public void RunningApplicationsAreListedOncePerExecutable()
    {
        var processes = new FakeProcesses();
        processes.WindowProcesses[11] = 101;
        processes.WindowProcesses[12] = 102;
        processes.Processes[101] = new(ToolPath, "tool", "", "tool", null);
        processes.Processes[102] = new("/apps/other.exe", "other", "", null, "Another");

        var running = new WindowsApplicationProcessProvider(processes).GetRunningApplications();

        Assert.Equal(["Another", "Tool"], running.Select(candidate => candidate.DisplayName));
    }
}
