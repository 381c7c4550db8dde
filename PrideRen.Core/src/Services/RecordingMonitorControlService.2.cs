using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// An <see cref="IMonitorControlService"/> decorator that records successful user-initiated monitor
/// writes into an <see cref="IWriteJournal"/> for the "last written value" provenance summary.
///
/// It records ONLY the user-initiated setters below, ONLY on success, and ONLY from explicit call sites
/// — never from startup auto-application, restore, or rollback. Background restore/rollback uses a
/// *different* service instance (the real monitor control service passed to <see cref="RestoreService"/>),
/// so the decorator's journal is automatically untouched by those flows. Get/refresh methods are
/// pass-through observations and are never recorded.
/// </summary>
public sealed class RecordingMonitorControlService : IMonitorControlService
{
    /// <summary>
    /// Getters forward straight to this instance; only setters add a journal entry after the inner
    /// call returns.
    /// </summary>
    private readonly IMonitorControlService _inner;
    private readonly IWriteJournal _journal;

    public RecordingMonitorControlService(IMonitorControlService inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    /// <summary>
    /// The recorded value is the requested value, not a value read back from the monitor
    /// afterwards.
    /// </summary>
    public async Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default)
    {
        // The origin is read before the await so it reflects the caller's context at call time,
        // not whatever context the continuation resumes under.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetBrightnessAsync(monitorId, value, cancellationToken).ConfigureAwait(false);
        // Any non-success status, including a failed or cancelled write, leaves the journal
        // untouched; an exception from the inner call also skips recording.
        if (result.Status == MonitorOperationStatus.Success)
        {
            _journal.Record(new WriteKey(monitorId, SettingKind.Brightness), value, origin);
        }

        return result;
    }

    public async Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default)
    {
        // Captured before awaiting for the same reason as in the brightness setter.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetInputAsync(monitorId, value, cancellationToken).ConfigureAwait(false);
        if (result.Status == MonitorOperationStatus.Success)
        {
            _journal.Record(new WriteKey(monitorId, SettingKind.Input), value, origin);
        }

        return result;
    }

    // Reads are pure observations — forward unchanged, record nothing.
    public Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default)
        => _inner.GetBrightnessAsync(monitorId, cancellationToken);

    public Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default)
        => _inner.GetInputAsync(monitorId, cancellationToken);

    /// <summary>
    /// Power is journaled as the requested bool, so the journal holds on/off rather than a numeric
    /// code.
    /// </summary>
    public async Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetPowerAsync(monitorId, powerOn, cancellationToken).ConfigureAwait(false);
        if (result.Status == MonitorOperationStatus.Success)
        {
            _journal.Record(new WriteKey(monitorId, SettingKind.Power), powerOn, origin);
        }

        return result;
    }

    public async Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint percentage, CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetFeatureAsync(monitorId, code, percentage, cancellationToken).ConfigureAwait(false);
        if (result.Status == MonitorOperationStatus.Success)
        {
            // The feature code is part of the key, so each code keeps its own last value; writing
            // one code never overwrites another's entry.
            _journal.Record(new WriteKey(monitorId, SettingKind.Vcp, code), percentage, origin);
        }

        return result;
    }

    public Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken = default)
        => _inner.GetFeatureAsync(monitorId, code, cancellationToken);
}
