/*
 * Carries the outcome of resolving a preset into monitor writes and of planning a topology change.
 * PresetResolutionResult exposes the resolved writes and issues publicly, keeps the per-assignment
 * entries internal, and lets EntriesFor filter those entries by assignment type.
 * PresetTopologyPlan pairs a preset with the monitors to enable or disable, an optional explicit
 * primary monitor and any issues found.
 */
using PrideRen.Core.Ddc;
using PrideRen.Core.Displays;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed record PresetResolutionIssue(
    string MonitorId,
    MonitorOperationStatus Status,
    string Message,
    PresetAssignment? Assignment,
    int VisualIndex);

public sealed class PresetResolutionResult
{
    internal PresetResolutionResult(
        IReadOnlyList<ResolvedPresetWrite> resolvedWrites,
        IReadOnlyList<PresetResolutionIssue> issues,
        IReadOnlyList<PresetResolutionEntry> entries)
    {
        ResolvedWrites = resolvedWrites;
        Issues = issues;
        Entries = entries;
    }
    public IReadOnlyList<ResolvedPresetWrite> ResolvedWrites { get; }
    public IReadOnlyList<PresetResolutionIssue> Issues { get; }
    internal IReadOnlyList<PresetResolutionEntry> Entries { get; }

    /// <summary>
    /// Filters lazily with an is check, so entries whose assignment derives from TAssignment also
    /// match. Each enumeration reads Entries again.
    /// </summary>
    internal IEnumerable<PresetResolutionEntry> EntriesFor<TAssignment>()
        where TAssignment : PresetAssignment
    {
        return Entries.Where(entry => entry.Assignment is TAssignment);
    }
}

/// <summary>
/// Write and Issue are both nullable, and nothing here requires exactly one of them to be set.
/// </summary>
internal sealed record PresetResolutionEntry(
    PresetAssignment Assignment,
    int VisualIndex,
    ResolvedPresetWrite? Write,
    PresetResolutionIssue? Issue,
    bool RequiresCancellationCheckpoint = false);

public sealed record PresetTopologyPlan
{
    public PresetTopologyPlan(
        Preset NormalPreset,
        IReadOnlyList<string> EnableMonitorIds,
        IReadOnlyList<string> DisableMonitorIds,
        string? ExplicitPrimaryMonitorId,
        IReadOnlyList<MonitorOperationResult> Issues)
    {
        this.NormalPreset = NormalPreset;
        this.EnableMonitorIds = EnableMonitorIds;
        this.DisableMonitorIds = DisableMonitorIds;
        this.ExplicitPrimaryMonitorId = ExplicitPrimaryMonitorId;
        this.Issues = Issues;
    }
    public Preset NormalPreset { get; init; }
    public IReadOnlyList<string> EnableMonitorIds { get; init; }
    public IReadOnlyList<string> DisableMonitorIds { get; init; }
    public string? ExplicitPrimaryMonitorId { get; init; }
    public IReadOnlyList<MonitorOperationResult> Issues { get; init; }
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Only the enable and disable lists count here. A plan with both lists empty that still sets
    /// ExplicitPrimaryMonitorId reports false.
    /// </summary>
    public bool HasTopologyChanges => EnableMonitorIds.Count > 0 || DisableMonitorIds.Count > 0;

    /// <summary>
    /// Gives the positional deconstruction that a record with a primary constructor would supply,
    /// in the constructor's parameter order.
    /// </summary>
    public void Deconstruct(
        out Preset NormalPreset,
        out IReadOnlyList<string> EnableMonitorIds,
        out IReadOnlyList<string> DisableMonitorIds,
        out string? ExplicitPrimaryMonitorId,
        out IReadOnlyList<MonitorOperationResult> Issues)
    {
        NormalPreset = this.NormalPreset;
        EnableMonitorIds = this.EnableMonitorIds;
        DisableMonitorIds = this.DisableMonitorIds;
        ExplicitPrimaryMonitorId = this.ExplicitPrimaryMonitorId;
        Issues = this.Issues;
    }
}
