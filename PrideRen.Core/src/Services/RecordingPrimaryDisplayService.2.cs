using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Decorator around <see cref="IPrimaryDisplayService"/> that records successful user-initiated primary
/// assignments into the shared <see cref="IWriteJournal"/> (v1.26.0), so the last-written-value provenance
/// rows reflect the session: which origin (preset / shortcut / tray / UI) assigned the primary and against
/// which logical monitor. This is what lets a startup priority correction's attribution line read
/// "set to PrideRen last time:" instead of going generic.
///
/// Only the user-initiated call sites (presets / shortcuts & tray / primary UI) are wrapped with this
/// decorator, so startup, restore, and rollback never feed the journal — preserving the
/// hard boundary that background flows never masquerade as user writes. The journal key is the target's
/// STABLE IDENTITY (the same identity the apply/journal layer uses), not a raw monitor id, so the
/// attribution follows the display the user selected, not a monitor handle that may have drifted.
/// </summary>
public sealed class RecordingPrimaryDisplayService : IPrimaryDisplayService
{
    private readonly IPrimaryDisplayService _inner;
    private readonly IWriteJournal _journal;

    public RecordingPrimaryDisplayService(IPrimaryDisplayService inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    /// <summary>
    /// Only the target is recorded; the active monitor list is passed through to the inner service
    /// and not journaled.
    /// </summary>
    public async Task<MonitorOperationResult> SetPrimaryAsync(
        MonitorSnapshot target,
        IReadOnlyList<MonitorSnapshot> activeMonitors,
        CancellationToken cancellationToken = default)
    {
        // Captured before the await so the origin is the one in effect when the caller started the
        // write.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetPrimaryAsync(target, activeMonitors, cancellationToken).ConfigureAwait(false);
        // Failed or non-success assignments are never recorded, so the journal shows only
        // primaries that actually took effect.
        if (result.Status == MonitorOperationStatus.Success)
        {
            // A single fixed key holds the primary, so each successful assignment replaces the
            // previous one; the value is the stable id, not a monitor handle.
            _journal.Record(WriteKey.PrimaryDisplay, target.Identity.StableId, origin);
        }

        return result;
    }
}
