using System.Collections.Concurrent;
using App.Strings;

namespace App.Displays;

/// <summary>
/// Stable per-monitor lock. Different routes still run in parallel.
/// The work itself runs with CancellationToken.None, so once started it completes
/// before the lock is released.
/// </summary>
internal sealed class KeyedLockProvider
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _values = new(StringComparer.OrdinalIgnoreCase);

    public async Task<T> RunAsync<T>(string? stableId, Func<T> action, CancellationToken cancellationToken)
    {
        // Blank or missing ids all share one fallback key, so those calls serialise with each
        // other.
        var key = string.IsNullOrWhiteSpace(stableId) ? StringDecoder.DecodedString145() : stableId;
        var gate = _values.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Cancellation is checked again after entry, so a queued caller cancelled meanwhile never
        // runs the action.
        try { cancellationToken.ThrowIfCancellationRequested(); return await Task.Run(action, CancellationToken.None).ConfigureAwait(false); }
        finally { gate.Release(); }
    }
}
