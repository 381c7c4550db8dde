/*
 * Forwards a scaling change to the inner service and, when it reports Succeeded, records the
 * percentage in the journal. The key is made of the target's stable id and the Scale kind, and the
 * entry also carries the origin read before the call.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Wraps the display scale service, persisting each successful write into the
/// write journal.
/// </summary>
public sealed class RecordingDisplayScaleService : IDisplayScaleService
{
    private readonly IDisplayScaleService _inner;
    private readonly IWriteJournal _journal;

    public RecordingDisplayScaleService(
        IDisplayScaleService inner,
        IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public async Task<MonitorOperationResult> SetScaleAsync(
        MonitorSnapshot target,
        uint percentage,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetScaleAsync(target, percentage, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == ControlStatus.Succeeded)
        {
            // The requested percentage is recorded, not a value read back from the display.
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.Scale, null), percentage, origin);
        }

        return result;
    }
}
