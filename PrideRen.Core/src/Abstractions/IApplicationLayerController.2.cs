/*
 * Declares control over an application layer identified by a Guid: activate it with a preset,
 * deactivate it, or abandon it, with ActiveLayerId exposing the current layer's id and all calls
 * asynchronous and cancellable.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IApplicationLayerController
{
    Guid? ActiveLayerId { get; }

    Task ActivateAsync(Guid layerId, Preset preset, CancellationToken cancellationToken = default);

    Task DeactivateAsync(CancellationToken cancellationToken = default);

    Task AbandonAsync(CancellationToken cancellationToken = default);
}
