/*
 * Outcomes a single monitor operation can report; Success is the default value.
 */
namespace PrideRen.Core.Models;

public enum MonitorOperationStatus
{
    Success,
    Skipped,
    Unavailable,
    Unsupported,
    TimedOut,
    Failed,
    Blocked,
    NotSupported = Unsupported,
}
