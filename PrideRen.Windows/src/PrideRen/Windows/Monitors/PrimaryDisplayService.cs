/*
 * Makes a chosen monitor the primary display. It reads the live topology, finds the path whose
 * source name equals the target's RouteKey, and shifts every source position so that source sits
 * at (0, 0). The shifted paths and modes go to SetDisplayConfig twice: first with
 * BuildApplyFlags(false), then with BuildApplyFlags(true) only if the first call returned 0.
 * SetPrimaryAsync adds snapshot checks and turns failures into MonitorOperationResult values,
 * while ApplyPrimaryRoute runs the same steps from a bare route key and returns the native code.
 */
using System.ComponentModel;
using App.Displays;
using DisplayInfo.Query;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

/// <summary>
/// Windows primary-monitor operation. The route key is resolved to the current
/// adapter/source ids at execution time.
/// </summary>
public sealed class PrimaryDisplayService : IPrimaryDisplayService
{
    private readonly IDeviceEnumerator _native;
    /// <summary>
    /// Initializes a new instance of the <see cref="PrimaryDisplayService"/> class.
    /// </summary>
    public PrimaryDisplayService() : this(new DisplayConfigProvider()) { }
    internal PrimaryDisplayService(IDeviceEnumerator native) => _native = native;

    public Task<MonitorOperationResult> SetPrimaryAsync(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken = default)
        => Task.Run(() => SetPrimary(target, activeMonitors, cancellationToken), cancellationToken);

    private MonitorOperationResult SetPrimary(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken)
    {
        // An already-primary target returns Skipped without touching the native API; missing
        // bounds or a missing route key are reported as a changed topology.
        if (target.IsPrimary) return new(target.Identity.StableId, MonitorOperationStatus.Skipped, "Display already primary");
        if (target.Bounds is null || string.IsNullOrWhiteSpace(target.RouteKey)) return new(target.Identity.StableId, MonitorOperationStatus.Failed, "Target topology changed");

        // The target's RouteKey must still appear among the active monitors, compared
        // case-insensitively.
        if (!activeMonitors.Any(monitor =>
            string.Equals(monitor.RouteKey, target.RouteKey, StringComparison.OrdinalIgnoreCase)))
        {
            return new(target.Identity.StableId, MonitorOperationStatus.Failed, "Target topology changed");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Topology is re-read here instead of taken from the snapshot, so the ids reflect the
            // current adapter and source.
            if (!TryCaptureVerifiedTopology(_native, target.RouteKey, out var paths, out var modes, out var failureReason))
            {
                return new(target.Identity.StableId, MonitorOperationStatus.Failed, failureReason);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // A nonzero result from the first call returns Failed through Interrupted, and the
            // second call is never made.
            int rollback = _native.SetDisplayConfig(paths, modes, DisplayConfig.BuildApplyFlags(false));
            if (rollback != 0) return Interrupted(target, "Capture rollback", rollback);

            cancellationToken.ThrowIfCancellationRequested();
            int primary = _native.SetDisplayConfig(paths, modes, DisplayConfig.BuildApplyFlags(true));
            return primary == 0
                ? new(target.Identity.StableId, MonitorOperationStatus.Success, $"{target.Identity.FriendlyName} is now primary")
                : Interrupted(target, "Primary switch", primary);
        }
        catch (Exception exception) when (exception is Win32Exception or OperationCanceledException)
        {
            // Cancellation reports Skipped and native errors report Failed; any other exception
            // type propagates out of the task.
            var status = exception is OperationCanceledException ? MonitorOperationStatus.Skipped : MonitorOperationStatus.Failed;
            return new(target.Identity.StableId, status, exception.Message, exception);
        }
    }

    /// <summary>
    /// Creates its own provider and throws InvalidOperationException if the route can't be found or
    /// shifted. It returns 0 on success, or the first nonzero native code.
    /// </summary>
    internal static int ApplyPrimaryRoute(string routeKey)
    {
        IDeviceEnumerator native = new DisplayConfigProvider();
        if (!TryCaptureVerifiedTopology(native, routeKey, out var paths, out var modes, out var reason))
            throw new InvalidOperationException(reason);
        int rollback = native.SetDisplayConfig(paths, modes, DisplayConfig.BuildApplyFlags(false));
        if (rollback != 0) return rollback;
        return native.SetDisplayConfig(paths, modes, DisplayConfig.BuildApplyFlags(true));
    }

    private static bool TryCaptureVerifiedTopology(IDeviceEnumerator native, string routeKey,
        out DisplayPath[] paths, out DISPLAYCONFIG_MODE_INFO[] modes, out string failureReason)
    {
        var topology = native.QueryDisplayConfig(18u);
        paths = topology.Paths;
        modes = topology.Modes;
        if (!TryFindRoute(native, paths, routeKey, out var adapterId, out var sourceId))
        {
            failureReason = "Target display route is unavailable or changed";
            return false;
        }
        return DisplayConfig.TrySetPrimarySource(modes, adapterId, sourceId, out failureReason);
    }

    private static bool TryFindRoute(IDeviceEnumerator native, IReadOnlyList<DisplayPath> paths,
        string routeKey, out LUID adapterId, out uint sourceId)
    {
        // The first path whose source name matches wins; paths with no source name are passed
        // over.
        foreach (var candidate in paths)
        {
            var sourceName = native.GetSourceName(candidate);
            if (sourceName.HasValue &&
                string.Equals(sourceName.Value.Name, routeKey, StringComparison.OrdinalIgnoreCase))
            {
                adapterId = candidate.SourceInfo.AdapterId;
                sourceId = candidate.SourceInfo.Id;
                return true;
            }
        }
        adapterId = default;
        sourceId = 0;
        return false;
    }

    /// <summary>
    /// Example: phase "Primary switch" with code 5 yields a message starting "Primary switch
    /// failed/interrupted in 5: ", followed by the Win32Exception text for that code.
    /// </summary>
    private static MonitorOperationResult Interrupted(MonitorSnapshot target, string phase, int code)
    {
        var exception = new Win32Exception(code);
        return new(target.Identity.StableId, MonitorOperationStatus.Failed, $"{phase} failed/interrupted in {code}: {exception.Message}", exception);
    }
}
