using PrideRen.Core.Services;

namespace PrideRen.Core.Models;

/// <summary>
/// Outcome of switching one monitor to one input code.
/// </summary>
public sealed record PresetInputApplicationResult(
    string MonitorId,
    byte Input,
    MonitorOperationResult Result);

/// <summary>
/// Results are per-monitor outcomes of the preset. Input, window and primary-display outcomes are
/// reported separately, and the two lists default to empty.
/// </summary>
public sealed record PresetApplicationResult(
    Guid PresetId,
    PresetApplicationStatus Status,
    IReadOnlyList<MonitorOperationResult> Results)
{
    /// <summary>Input outcomes that can be reported independently from brightness and layout.</summary>
    public IReadOnlyList<PresetInputApplicationResult> InputResults { get; init; } = [];

    /// <summary>Best-effort window placement outcomes, reported independently from display attributes.</summary>
    public IReadOnlyList<WindowPlacementResult> WindowPlacementResults { get; init; } = [];

    /// <summary>Capability-gated physical primary operation status, absent when no primary was requested.</summary>
    public MonitorOperationResult? PrimaryDisplayResult { get; init; }
}
