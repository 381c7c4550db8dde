namespace PrideRen.Core.Models;

/// <summary>
/// Complete channel-independent topology operation: normal preset, ordered enables, ordered disables, and optional primary. A plan is invalid when preparation produced any issue.
/// </summary>
public sealed record PresetTopologyPlan(
    Preset? NormalPreset,
    IReadOnlyList<string> EnableMonitorIds,
    IReadOnlyList<string> DisableMonitorIds,
    string? ExplicitPrimaryMonitorId,
    IReadOnlyList<MonitorOperationResult> Issues)
{
    /// <summary>
    /// Issues alone decide validity, so a plan with an issue stays invalid even if its enable and
    /// disable lists are empty.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Only enables and disables count as a topology change; a plan that just sets a primary
    /// monitor or a normal preset reports false here.
    /// </summary>
    public bool HasTopologyChanges => EnableMonitorIds.Count > 0 || DisableMonitorIds.Count > 0;
}
