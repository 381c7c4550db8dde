/*
 * Turns sleep prevention on or off, reports whether it is active, and is disposable.
 */
namespace PrideRen.Core.Abstractions;

public interface IPreventSleepService : IDisposable
{
    bool IsActive { get; }

    void SetActive(bool enabled);
}
