using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Decorator around <see cref="IDisplayResolutionService"/> that records successful user-initiated resolution
/// writes into the shared <see cref="IWriteJournal"/>, so the last-written-value provenance rows reflect the
/// session: which origin (UI / shortcut / preset) set a display's resolution, and which display it came from.
/// Mirrors <see cref="RecordingDisplayRefreshRateService"/> / <see cref="RecordingPrimaryDisplayService"/> exactly.
///
/// Only the user-initiated call sites (display resolution UI / presets / shortcuts) are wrapped with this
/// decorator, so startup, restore, and rollback never feed the journal — preserving the hard boundary
/// that background flows never masquerade as user writes. The journal key is the target's STABLE IDENTITY (the
/// same identity the apply/journal layer uses), not a raw monitor id, so the attribution follows the display the
/// user selected, not a monitor handle that may have drifted.
/// </summary>
public sealed class RecordingDisplayResolutionService : IDisplayResolutionService
{
    private readonly IDisplayResolutionService _inner;
    private readonly IWriteJournal _journal;

    public RecordingDisplayResolutionService(IDisplayResolutionService inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    /// <summary>
    /// Width and height are journaled together as one value, so the entry always holds a matching
    /// pair from a single write.
    /// </summary>
    public async Task<MonitorOperationResult> SetResolutionAsync(
        MonitorSnapshot target,
        int width,
        int height,
        CancellationToken cancellationToken = default)
    {
        // Read before awaiting so the attribution matches the caller's origin at call time.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetResolutionAsync(target, width, height, cancellationToken).ConfigureAwait(false);
        if (result.Status == MonitorOperationStatus.Success)
        {
            // One key per display for resolution; for example, a 1920 by 1080 write followed by a
            // successful 2560 by 1440 write leaves only 2560 by 1440.
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.Resolution), new ScreenResolution(width, height), origin);
        }

        return result;
    }
}
