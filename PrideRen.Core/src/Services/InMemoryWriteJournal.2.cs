/*
 * Keeps only the latest write for each key, stamping every write with a sequence number shared
 * across keys and increased atomically.
 */
using System.Collections.Concurrent;
using System.Threading;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed class InMemoryWriteJournal : IWriteJournal
{
    private readonly ConcurrentDictionary<WriteKey, WriteJournalEntry> entries = new();
    private long sequence;

    public long Record(WriteKey key, object? value, WriteOrigin origin)
    {
        var entry = new WriteJournalEntry(Interlocked.Increment(ref sequence), value, origin);
        // Racing writers keep the higher sequence: if call 6 stores first, call 5's update keeps
        // 6.
        entries.AddOrUpdate(key, entry, (_, current) => entry.Sequence > current.Sequence ? entry : current);
        return entry.Sequence;
    }

    /// <summary>
    /// Returns null for a key never recorded.
    /// </summary>
    public WriteJournalEntry? Last(WriteKey key) =>
        entries.TryGetValue(key, out var entry) ? entry : null;
}
