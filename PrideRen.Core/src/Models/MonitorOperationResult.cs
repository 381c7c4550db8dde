namespace PrideRen.Core.Models;

/// <summary>
/// Outcome of one operation on one monitor. A Skipped operation counts as a success (the
/// monitor already held the wanted value) but was not applied.
/// </summary>
public sealed record MonitorOperationResult(
    string MonitorId,
    MonitorOperationStatus Status,
    string Message,
    Exception? Exception = null)
{
    public bool IsSuccess => Status is MonitorOperationStatus.Success or MonitorOperationStatus.Skipped;

    public bool WasApplied => Status == MonitorOperationStatus.Success;
}
