namespace PrideRen.Core.Models;

/// <summary>
/// One key a preset apply wrote: the value it asked for, and the journal's newest entry for the
/// key before the apply and right after it. Equal entries mean the apply recorded no write.
/// </summary>
public sealed record PresetAppliedKeySnapshot(
    WriteKey Key,
    object? DesiredValue,
    WriteJournalEntry? Before,
    WriteJournalEntry? After);

/// <summary>
/// Sent after a preset was applied, so the state layers can tell their keys were written by it.
/// </summary>
public sealed record PresetAppliedNotification(
    Guid PresetId,
    WriteOrigin Origin,
    IReadOnlyList<PresetAppliedKeySnapshot> Keys);
