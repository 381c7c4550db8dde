/*
 * Forwards a resolution change to the inner service and, on a Succeeded result, journals the new
 * size under the target's stable id and the Resolution kind, together with the origin captured
 * before the call. Other statuses and exceptions leave the journal untouched.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Wraps the display resolution service, persisting each successful write into
/// the write journal.
/// </summary>
public sealed class RecordingDisplayResolutionService : IDisplayResolutionService
{
    private readonly IDisplayResolutionService _inner;
    private readonly IWriteJournal _journal;

    public RecordingDisplayResolutionService(
        IDisplayResolutionService inner,
        IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public async Task<MonitorOperationResult> SetResolutionAsync(
        MonitorSnapshot target,
        int width,
        int height,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetResolutionAsync(target, width, height, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == ControlStatus.Succeeded)
        {
            // Width and height are packed into one ScreenResolution value, so a change to 2560 by
            // 1440 is one journal entry rather than two.
            _journal.Record(
                new WriteKey(target.Identity.StableId, SettingKind.Resolution, null),
                new ScreenResolution(width, height),
                origin);
        }

        return result;
    }
}
