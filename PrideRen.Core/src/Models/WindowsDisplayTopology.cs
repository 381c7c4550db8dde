namespace PrideRen.Core.Models;

/// <summary>
/// Structured view of the display targets Windows can drive independently of DDC/CI.
/// Recommended monitor identities remain the source of truth on the physical
/// axis; this inventory is advisory context for support and future UI.
/// </summary>
public sealed record WindowsDisplayTopologyInventory(
    IReadOnlyList<WindowsDisplayTopologyTarget> Targets)
{
    /// <summary>Monitors Windows currently describes as active.</summary>
    public IReadOnlyList<string> ActiveMonitorIds => Targets
        .Where(target => target.IsActive)
        .Select(target => target.MonitorId)
        .ToArray();
}

/// <summary>
/// A single physical-topology mutation: the monitors to enable, the monitors
/// to disable and, optionally, the monitor that should become primary.
/// </summary>
public sealed record WindowsDisplayTopologyMutation(
    IReadOnlyList<string> EnableMonitorIds,
    IReadOnlyList<string> DisableMonitorIds,
    string? PreferredPrimaryMonitorId = null);

/// <summary>
/// Outcome of a topology mutation, with the active set and primary the caller expects to observe
/// once it has been applied.
/// </summary>
public sealed record WindowsDisplayTopologyMutationResult(
    bool Applied,
    IReadOnlyList<MonitorOperationResult> Results,
    IReadOnlyList<string> ExpectedActiveMonitorIds,
    string? ExpectedPrimaryMonitorId = null)
{
    /// <summary>
    /// An empty result list counts as success, so a mutation that produced no per-monitor results
    /// is never reported as failed.
    /// </summary>
    public bool IsSuccess => Results.Count == 0 || Results.All(result => result.IsSuccess);
}
