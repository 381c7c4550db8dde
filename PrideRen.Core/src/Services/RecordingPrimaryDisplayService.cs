/*
 * Forwards a primary-display change to the inner service and journals the target's stable id only
 * when the result is Succeeded, using the origin captured before the call. Failures and exceptions
 * record nothing.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Wraps the primary display service, persisting each successful write into the
/// write journal.
/// </summary>
public sealed class RecordingPrimaryDisplayService : IPrimaryDisplayService
{
    private readonly IPrimaryDisplayService _inner;
    private readonly IWriteJournal _journal;

    public RecordingPrimaryDisplayService(
        IPrimaryDisplayService inner,
        IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public async Task<MonitorOperationResult> SetPrimaryAsync(
        MonitorSnapshot target,
        IReadOnlyList<MonitorSnapshot> activeMonitors,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetPrimaryAsync(target, activeMonitors, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == ControlStatus.Succeeded)
        {
            // This uses one key for the whole system rather than a per-monitor key, and the value
            // is the stable id of the monitor that became primary.
            _journal.Record(WriteKey.PrimaryDisplay, target.Identity.StableId, origin);
        }

        return result;
    }
}
