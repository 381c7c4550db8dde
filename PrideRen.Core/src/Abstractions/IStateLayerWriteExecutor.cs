/*
 * Performs a single keyed write with the same arguments as IStateLayerIo.WriteAsync, but offers no
 * read.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IStateLayerWriteExecutor
{
    Task<MonitorOperationResult> ExecuteAsync(
        WriteKey key,
        object value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context = null,
        CancellationToken cancellationToken = default);
}
