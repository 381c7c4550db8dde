/*
 * Schedules a callback to run after a delay and returns a disposable handle for it.
 */
namespace PrideRen.Core.Abstractions;

internal interface IDelayScheduler
{
    IDisposable Schedule(TimeSpan delay, Action callback);
}
