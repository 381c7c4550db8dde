namespace App.Settings;

/// <summary>
/// Pairs a probe outcome with an optional secondary context, which may be null.
/// </summary>
internal readonly record struct AssignmentPair(ProbeOutcome Primary, ProbeContext? Secondary);
