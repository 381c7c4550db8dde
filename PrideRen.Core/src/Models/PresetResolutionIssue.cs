/*
 * Describes the outcome of matching one preset's assignments to monitors. PresetResolutionResult
 * can only be built inside the assembly. It exposes the writes that were resolved and the issues
 * that were found, and keeps a per-assignment list of entries. Each entry records one assignment's
 * visual index together with its write, its issue, or neither.
 */
namespace PrideRen.Core.Models;

public sealed record PresetResolutionIssue(
    string MonitorId,
    MonitorOperationStatus Status,
    string Message,
    PresetAssignment? Assignment,
    int VisualIndex);

/// <summary>
/// Complete target-matching result for a single reaction/preset.
/// </summary>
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
    /// Matches by runtime type, so assignments of subclasses of TAssignment are included and
    /// entries whose Assignment is null are never returned.
    /// </summary>
    internal IEnumerable<PresetResolutionEntry> EntriesFor<TAssignment>()
        where TAssignment : PresetAssignment => Entries.Where(entry => entry.Assignment is TAssignment);
}

/// <summary>
/// IsSuppressed is false unless a caller passes it explicitly.
/// </summary>
internal sealed record PresetResolutionEntry(
    PresetAssignment? Assignment,
    int VisualIndex,
    ResolvedPresetWrite? Write,
    PresetResolutionIssue? Issue,
    bool IsSuppressed = false);
