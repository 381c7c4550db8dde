/*
 * Records writes per key, returning a long for each, and looks up the latest entry for a key,
 * which may be null.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IWriteJournal
{
    long Record(WriteKey key, object value, WriteOrigin origin);
    WriteJournalEntry? Last(WriteKey key);
}
