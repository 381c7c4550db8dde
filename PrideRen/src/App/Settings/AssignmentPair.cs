using App.SingleInstance;

namespace App.Settings;

/// <summary>
/// Pairs a probe outcome with an optional secondary context, which may be null: what a query to
/// the running instance found, and that instance's identity when it answered with one.
/// </summary>
internal readonly record struct AssignmentPair(SessionState Primary, ProcessIdentity? Secondary);
