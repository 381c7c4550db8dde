/*
 * Exposes a current PowerState2 value, lets callers add and remove handlers that receive a
 * PowerState2, has Refresh, and is disposable.
 */
using System;

namespace Adapters;

internal interface IDisplayEventSource : IDisposable
{
    PowerState2 Current { get; }

    void AddChangedHandler(Action<PowerState2> handler);

    void RemoveChangedHandler(Action<PowerState2> handler);

    void Refresh();
}
