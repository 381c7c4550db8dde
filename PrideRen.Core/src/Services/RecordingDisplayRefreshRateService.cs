/*
 * Forwards a refresh-rate change to the inner service and, only after a Success result, journals
 * the requested hertz under the target's stable id and the RefreshRate kind. The origin is read
 * before the call so that it matches the request.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Wraps the display refresh-rate service, persisting each successful write into
/// the write journal.
/// </summary>
public sealed class RecordingDisplayRefreshRateService : IDisplayRefreshRateService
{
    private readonly IDisplayRefreshRateService _inner;
    private readonly IWriteJournal _journal;

    public RecordingDisplayRefreshRateService(
        IDisplayRefreshRateService inner,
        IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public async Task<MonitorOperationResult> SetRefreshRateAsync(
        MonitorSnapshot target,
        double hertz,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetRefreshRateAsync(target, hertz, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == MonitorOperationStatus.Success)
        {
            // Hertz is stored as the double passed in, with no rounding, so 59.94 and 60 are
            // recorded as different values.
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.RefreshRate, null), hertz, origin);
        }

        return result;
    }
}
