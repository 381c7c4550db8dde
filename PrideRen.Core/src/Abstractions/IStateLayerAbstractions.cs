/*
 * Splits state-layer work into reading a setting's current value for one monitor, writing a value
 * with a transition and origin, executing such writes, and journaling them. Values travel as
 * untyped objects, so the WriteKey decides how each value is read. Record returns a long for each
 * recorded write, and Last returns an entry for a key or null.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IStateLayerIo
{
    Task<StateLayerReadResult> ReadAsync(WriteKey key, MonitorSnapshot monitor, CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> WriteAsync(WriteKey key, object? value, PresetTransition transition, WriteOrigin origin, StateLayerWriteContext? context = null, CancellationToken cancellationToken = default);
}

public interface IStateLayerWriteExecutor
{
    Task<MonitorOperationResult> ExecuteAsync(WriteKey key, object? value, PresetTransition transition, WriteOrigin origin, StateLayerWriteContext? context = null, CancellationToken cancellationToken = default);
}

public interface IWriteJournal
{
    long Record(WriteKey key, object? value, WriteOrigin origin);

    WriteJournalEntry? Last(WriteKey key);
}
