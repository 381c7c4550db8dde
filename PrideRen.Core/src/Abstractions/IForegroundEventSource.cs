/*
 * Publishes a Changed event for foreground changes, controlled through Start, Stop and Dispose.
 */
namespace PrideRen.Core.Abstractions;

public interface IForegroundEventSource : IDisposable
{
    event Action? Changed;

    void Start();

    void Stop();
}
