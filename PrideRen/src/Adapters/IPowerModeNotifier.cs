/*
 * Lets callers subscribe and unsubscribe handlers that take a PowerModes value, has Start, and is
 * disposable.
 */
using System;
using Microsoft.Win32;

namespace Adapters;

internal interface IPowerModeNotifier : IDisposable
{
    void SubscribePowerMode(Action<PowerModes> handler);

    void UnsubscribePowerMode(Action<PowerModes> handler);

    void Start();
}
