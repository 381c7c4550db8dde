/*
 * Schedules a callback after a delay and returns a disposable handle for it.
 */
namespace PrideRen.Core.Threading;

internal interface IDelayScheduler
{
    IDisposable Schedule(TimeSpan delay, Action callback);
}
