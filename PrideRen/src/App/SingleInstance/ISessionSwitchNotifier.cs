/*
 * Lets callers subscribe and unsubscribe handlers that take a SessionSwitchReason value, has
 * Begin, and is disposable.
 */
using System;
using Microsoft.Win32;

namespace App.SingleInstance;

internal interface ISessionSwitchNotifier : IDisposable
{
    void SubscribeSessionSwitch(Action<SessionSwitchReason> handler);

    void UnsubscribeSessionSwitch(Action<SessionSwitchReason> handler);

    void Begin();
}
