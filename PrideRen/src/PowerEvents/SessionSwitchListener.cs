/*
 * Adapts SystemEvents.SessionSwitch into a notifier that forwards each switch reason to a combined
 * delegate of subscribed handlers. Subscribe and unsubscribe update that delegate without locks,
 * while Begin and Dispose attach and detach the single system event subscription.
 */
using App.SingleInstance;
using Microsoft.Win32;

namespace PowerEvents;

internal sealed class SessionSwitchListener : ISessionSwitchNotifier, System.IDisposable
{
    public void SubscribeSessionSwitch(System.Action<SessionSwitchReason> handler)
    {
        System.Action<SessionSwitchReason>? current = handlers;
        System.Action<SessionSwitchReason>? observed;
        do
        {
            observed = current;
            var combined = (System.Action<SessionSwitchReason>?)System.Delegate.Combine(observed, handler);
            // If another thread replaced the delegate after it was read, CompareExchange returns
            // the newer value and the loop rebuilds the combination from it.
            current = System.Threading.Interlocked.CompareExchange(ref handlers, combined, observed);
        }
        while (current != observed);
    }

    public void UnsubscribeSessionSwitch(System.Action<SessionSwitchReason> handler)
    {
        System.Action<SessionSwitchReason>? current = handlers;
        System.Action<SessionSwitchReason>? observed;
        do
        {
            observed = current;
            var remaining = (System.Action<SessionSwitchReason>?)System.Delegate.Remove(observed, handler);
            current = System.Threading.Interlocked.CompareExchange(ref handlers, remaining, observed);
        }
        while (current != observed);
    }

    public void Begin()
    {
        if (started)
        {
            return;
        }

        SystemEvents.SessionSwitch += OnSessionSwitch;

        started = true;
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // The field is read once, so a handler list changed during a call does not affect that
        // call.
        handlers?.Invoke(e.Reason);
    }

    public void Dispose()
    {
        if (!started)
        {
            return;
        }

        SystemEvents.SessionSwitch -= OnSessionSwitch;

        started = false;
    }

    private bool started;
    private System.Action<SessionSwitchReason>? handlers;
}
