namespace App.SingleInstance;

/// <summary>
/// A process told apart from a later one that reuses its id: the id and the start time in UTC
/// ticks.
/// </summary>
internal readonly record struct ProcessIdentity(int ProcessId, long StartTimeUtcTicks);
