/*
 * Hands callbacks to the UI thread, either by invoking or by posting them, and each call returns a
 * bool.
 */
namespace PrideRen.Core.Abstractions;

public interface IUiThreadDispatcher
{
    bool TryInvoke(Action callback);

    bool TryPost(Action callback);
}
