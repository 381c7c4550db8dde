/*
 * Decorates a monitor control service so that each successful brightness, input, power or VCP
 * feature write is recorded in the journal. Each record holds a key built from the monitor id and
 * setting kind, the value written, and the origin captured before the call. Reads are forwarded
 * unchanged and never journaled. Both dependencies come from the constructor and are shared by
 * every call.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Wraps the monitor control service, persisting every successful Brightness,
/// Input, Power, or arbitrary-MCCS Feature write into the write journal.
/// </summary>
public sealed class RecordingMonitorControlService : IMonitorControlService
{
    private readonly IMonitorControlService _inner;
    private readonly IWriteJournal _journal;

    public RecordingMonitorControlService(
        IMonitorControlService inner,
        IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public async Task<MonitorOperationResult> SetBrightnessAsync(
        string monitorId,
        uint value,
        CancellationToken cancellationToken = default)
    {
        // The origin is read before awaiting the inner call, so the entry carries the origin in
        // effect when the write was requested rather than whatever Current holds when the
        // continuation resumes.
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetBrightnessAsync(monitorId, value, cancellationToken)
            .ConfigureAwait(false);

        // Any status other than Succeeded, or an exception from the inner call, leaves the journal
        // untouched, and the inner result is returned as is either way.
        if (result.Status == ControlStatus.Succeeded)
        {
            _journal.Record(new WriteKey(monitorId, SettingKind.Brightness, null), value, origin);
        }

        return result;
    }

    public async Task<MonitorOperationResult> SetInputAsync(
        string monitorId,
        byte value,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetInputAsync(monitorId, value, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == ControlStatus.Succeeded)
        {
            _journal.Record(new WriteKey(monitorId, SettingKind.Input, null), value, origin);
        }

        return result;
    }

    /// <summary>
    /// Reads pass straight through, because only writes are journaled.
    /// </summary>
    public Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(
        string monitorId, CancellationToken cancellationToken = default)
        => _inner.GetBrightnessAsync(monitorId, cancellationToken);

    public Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(
        string monitorId, CancellationToken cancellationToken = default)
        => _inner.GetInputAsync(monitorId, cancellationToken);

    public async Task<MonitorOperationResult> SetPowerAsync(
        string monitorId,
        bool powerOn,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetPowerAsync(monitorId, powerOn, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == ControlStatus.Succeeded)
        {
            _journal.Record(new WriteKey(monitorId, SettingKind.Power, null), powerOn, origin);
        }

        return result;
    }

    public async Task<MonitorOperationResult> SetFeatureAsync(
        string monitorId,
        byte code,
        uint percentage,
        CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner
            .SetFeatureAsync(monitorId, code, percentage, cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == ControlStatus.Succeeded)
        {
            // The feature code goes into the key, so writes to different codes on one monitor, say
            // codes 16 and 18, are kept as separate entries, while the other kinds pass null here.
            _journal.Record(new WriteKey(monitorId, SettingKind.Vcp, code), percentage, origin);
        }

        return result;
    }

    public Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(
        string monitorId, byte code, CancellationToken cancellationToken = default)
        => _inner.GetFeatureAsync(monitorId, code, cancellationToken);
}
