/*
 * Reads and writes one setting, named by a WriteKey, on behalf of state layers. ReadAsync reads
 * the setting from a given monitor. WriteAsync takes the value as a plain object along with a
 * transition, the origin of the write and an optional context, and reports a
 * MonitorOperationResult.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IStateLayerIo
{
    Task<StateLayerReadResult> ReadAsync(
        WriteKey key,
        MonitorSnapshot monitor,
        CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> WriteAsync(
        WriteKey key,
        object value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context = null,
        CancellationToken cancellationToken = default);
}
