/*
 * Describes a monitor to target for a brightness change, and wraps the per-monitor results of that
 * change with counts computed from them.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed record ChillBrightnessTarget(
    string MonitorId,
    bool IsPoweredOn,
    bool SupportsBrightness);

public sealed record ChillBrightnessChangeResult(
    IReadOnlyList<MonitorOperationResult> Results)
{
    /// <summary>
    /// Each count enumerates Results again on every access rather than being stored.
    /// </summary>
    public int AppliedCount => Results.Count(static result => result.WasApplied);

    public int FailureCount => Results.Count(static result => !result.IsSuccess);

    public int SkippedCount => Results.Count(static result => result.Status == MonitorOperationStatus.Skipped);
}
