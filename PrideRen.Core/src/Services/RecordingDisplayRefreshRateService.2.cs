using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Decorator around <see cref="IDisplayRefreshRateService"/> that records successful user-initiated refresh-rate
/// writes into the shared <see cref="IWriteJournal"/> (v1.27.0), so the last-written-value provenance
/// rows reflect the session: which origin (UI / preset / shortcut) set a display's refresh rate.
/// Mirrors <see cref="RecordingPrimaryDisplayService"/> exactly.
///
/// Only the user-initiated call sites (display refresh rate UI / presets / shortcuts) are wrapped with
/// this decorator, so startup, restore, and rollback never feed the journal — preserving the
/// hard boundary that background flows never masquerade as user writes. The journal key is the target's
/// STABLE IDENTITY (the same identity the apply/journal layer uses), not a raw monitor id, so the
/// attribution follows the display the user selected, not a monitor handle that may have drifted.
/// </summary>
public sealed class RecordingDisplayRefreshRateService : IDisplayRefreshRateService
{
    private readonly IDisplayRefreshRateService _inner;
    private readonly IWriteJournal _journal;

    public RecordingDisplayRefreshRateService(IDisplayRefreshRateService inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    /// <summary>
    /// The requested hertz is journaled as passed, including any fractional part, rather than a
    /// rate read back afterwards.
    /// </summary>
    public async Task<MonitorOperationResult> SetRefreshRateAsync(
        MonitorSnapshot target,
        double hertz,
        CancellationToken cancellationToken = default)
    {
        // Read before awaiting so the attribution matches the caller's origin at call time.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetRefreshRateAsync(target, hertz, cancellationToken).ConfigureAwait(false);
        if (result.Status == MonitorOperationStatus.Success)
        {
            // Keyed by stable id plus setting kind, so each display keeps one last refresh rate
            // and a new success overwrites it.
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.RefreshRate), hertz, origin);
        }

        return result;
    }
}
