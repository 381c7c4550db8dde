using System.Collections.Concurrent;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>Records the last write per <see cref="WriteKey"/>. See <see cref="IWriteJournal"/>.</summary>
public sealed class InMemoryWriteJournal : IWriteJournal
{
    private readonly ConcurrentDictionary<WriteKey, WriteJournalEntry> latestByKey = new();
    /// <summary>
    /// Shared across all keys; the first Record returns 1.
    /// </summary>
    private long counter;

    public long Record(WriteKey key, object? value, WriteOrigin origin)
    {
        // The sequence is taken before the dictionary update, so two writes to one key can arrive
        // there out of order.
        var entry = new WriteJournalEntry(Interlocked.Increment(ref counter), value, origin);
        // The entry with the higher sequence wins, so a slower write that lands after a
        // faster one cannot replace the newer entry.
        latestByKey.AddOrUpdate(key, entry, (_, existing) => existing.Sequence >= entry.Sequence ? existing : entry);
        return entry.Sequence;
    }

    /// <summary>
    /// Null when the key was never recorded.
    /// </summary>
    public WriteJournalEntry? Last(WriteKey key) => latestByKey.TryGetValue(key, out var entry) ? entry : null;
}
