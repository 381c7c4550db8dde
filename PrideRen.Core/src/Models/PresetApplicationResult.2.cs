/*
 * Gathers the outcome of applying a preset: its overall status and per-monitor operation results.
 * Per-input results pair a monitor id and input byte with their result, and they stay empty unless
 * set in an initializer.
 */
namespace PrideRen.Core.Models;

public sealed record PresetInputApplicationResult(string MonitorId, byte Input, MonitorOperationResult Result);

public sealed record PresetApplicationResult(
    Guid PresetId,
    PresetApplicationStatus Status,
    IReadOnlyList<MonitorOperationResult> Results)
{
    public IReadOnlyList<PresetInputApplicationResult> InputResults { get; init; } = Array.Empty<PresetInputApplicationResult>();
}
