/*
 * Lists monitor operation outcomes, from success through skipped, unsupported, timeout and
 * failure.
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
}
