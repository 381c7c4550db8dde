using System;

namespace Adapters;

/// <summary>
/// Exposes the latest display event and notifies registered handlers when it changes.
/// </summary>
internal interface IDisplayEventSource : IDisposable
{
    DisplayEvent Current { get; }

    void AddChangedHandler(Action<DisplayEvent> handler);

    void RemoveChangedHandler(Action<DisplayEvent> handler);

    void Refresh();
}
