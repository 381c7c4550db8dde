using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Decorator around <see cref="IDisplayScaleService"/> that records successful user-initiated display-scale
/// writes into the shared <see cref="IWriteJournal"/> (v1.27.0), so the last-written-value provenance rows
/// reflect the session: which origin (UI / preset / shortcut) set a display's scale percentage. Mirrors
/// <see cref="RecordingPrimaryDisplayService"/> exactly.
///
/// Only the user-initiated call sites (display scale UI / presets / shortcuts) are wrapped with this
/// decorator, so startup, restore, and rollback never feed the journal — preserving the hard
/// boundary that background flows never masquerade as user writes. The journal key is the target's STABLE
/// IDENTITY (the same identity the apply/journal layer uses), not a raw monitor id, so the attribution
/// follows the display the user selected, not a monitor handle that may have drifted.
/// </summary>
public sealed class RecordingDisplayScaleService : IDisplayScaleService
{
    private readonly IDisplayScaleService _inner;
    private readonly IWriteJournal _journal;

    public RecordingDisplayScaleService(IDisplayScaleService inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    /// <summary>
    /// The percentage is journaled as requested; nothing here validates or normalizes it.
    /// </summary>
    public async Task<MonitorOperationResult> SetScaleAsync(
        MonitorSnapshot target,
        uint percentage,
        CancellationToken cancellationToken = default)
    {
        // Read before awaiting so the attribution matches the caller's origin at call time.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetScaleAsync(target, percentage, cancellationToken).ConfigureAwait(false);
        if (result.Status == MonitorOperationStatus.Success)
        {
            // Keyed by stable id plus setting kind, so a later scale write to the same display
            // replaces this entry while other displays keep their own.
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.Scale), percentage, origin);
        }

        return result;
    }
}
