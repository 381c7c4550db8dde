namespace App.Desktop;

/// <summary>
/// What a running brightness schedule shows on a monitor: whether the global schedule drives it
/// (rather than the monitor's own), and the time the schedule ends.
/// </summary>
internal sealed record AutomationIndicator(bool IsGlobal, string EndTime);
