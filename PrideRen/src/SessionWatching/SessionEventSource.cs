/*
 * Forwards session-switch reasons from SystemEvents to a handler list. Handlers can be added or
 * removed from any thread without a lock. Start subscribes to the system event once, and Dispose
 * unsubscribes.
 */
using System;
using System.Threading;
using App.Settings;
using Microsoft.Win32;

namespace SessionWatching;

internal sealed class SessionEventSource : WatcherBase, IDisposable
{
    private bool _started;
    private Action<SessionSwitchReason>? _handlers;

    public void AddSessionSwitchHandler(Action<SessionSwitchReason> handler)
    {
        Action<SessionSwitchReason>? current;
        Action<SessionSwitchReason>? updated;
        do
        {
            current = _handlers;
            // Delegate.Combine builds a new delegate. The compare-exchange retries if another
            // thread swapped _handlers in between, so no concurrent add is lost.
            updated = (Action<SessionSwitchReason>?)Delegate.Combine(current, handler);
        }
        while (Interlocked.CompareExchange(ref _handlers, updated, current) != current);
    }

    public void RemoveSessionSwitchHandler(Action<SessionSwitchReason> handler)
    {
        Action<SessionSwitchReason>? current;
        Action<SessionSwitchReason>? updated;
        do
        {
            current = _handlers;
            // Removing a handler that is not present leaves the list unchanged. Removing the last
            // one leaves null.
            updated = (Action<SessionSwitchReason>?)Delegate.Remove(current, handler);
        }
        while (Interlocked.CompareExchange(ref _handlers, updated, current) != current);
    }

    public void Start()
    {
        if (_started)
            return;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        _started = true;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        => _handlers?.Invoke(e.Reason);

    public void Dispose()
    {
        // Calling Dispose before Start does nothing. After Dispose, Start subscribes again.
        if (!_started)
            return;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _started = false;
    }
}
