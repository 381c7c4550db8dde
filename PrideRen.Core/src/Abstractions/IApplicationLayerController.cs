/*
 * Drives an application layer: ActivateAsync ties a layer id to a preset, DeactivateAsync and
 * AbandonAsync end it, and ActiveLayerId exposes the current id as a nullable Guid.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IApplicationLayerController
{
    Guid? ActiveLayerId { get; }

    Task ActivateAsync(
        Guid layerId,
        Preset preset,
        CancellationToken cancellationToken = default);

    Task DeactivateAsync(CancellationToken cancellationToken = default);

    Task AbandonAsync(CancellationToken cancellationToken = default);
}
