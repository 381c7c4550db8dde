using System.Runtime.InteropServices;
using System.Windows.Threading;
using PrideRen.Core.Abstractions;

namespace App.Desktop;

/// <summary>
/// Runs work on the WPF dispatcher's thread; once the dispatcher shuts down, nothing runs and the
/// calls return false.
/// </summary>
internal sealed class UiThreadDispatcher(Dispatcher dispatcher) : IUiThreadDispatcher
{
    public bool TryInvoke(Action callback)
    {
        if (dispatcher.HasShutdownStarted)
        {
            return false;
        }

        if (dispatcher.CheckAccess())
        {
            callback();
        }
        else
        {
            dispatcher.Invoke(callback);
        }

        return true;
    }

    public bool TryPost(Action callback)
    {
        if (dispatcher.HasShutdownStarted)
        {
            return false;
        }

        dispatcher.BeginInvoke(callback);
        return true;
    }
}

/// <summary>
/// Raises Changed on the UI thread whenever another window comes to the foreground, through a
/// WinEvent hook (EVENT_SYSTEM_FOREGROUND) installed on the UI thread.
/// </summary>
internal sealed class WindowsForegroundEventSource : IForegroundEventSource
{
    private const uint EventSystemForeground = 0x0003;
    private const uint WinEventOutOfContext = 0x0000;

    private readonly IUiThreadDispatcher dispatcher;
    private readonly WinEventDelegate callback;
    private IntPtr hook;

    public WindowsForegroundEventSource(IUiThreadDispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        // Kept in a field so the delegate the hook calls is never collected.
        callback = OnWinEvent;
    }

    public event Action? Changed;

    public void Start() => dispatcher.TryInvoke(() =>
    {
        if (hook == IntPtr.Zero)
        {
            hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, IntPtr.Zero, callback, 0, 0, WinEventOutOfContext);
        }
    });

    public void Stop() => dispatcher.TryInvoke(() =>
    {
        if (hook != IntPtr.Zero)
        {
            UnhookWinEvent(hook);
            hook = IntPtr.Zero;
        }
    });

    public void Dispose() => Stop();

    private void OnWinEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint eventThread, uint eventTime) =>
        dispatcher.TryPost(() => Changed?.Invoke());

    private delegate void WinEventDelegate(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint eventThread, uint eventTime);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventDelegate callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(IntPtr hook);
}
