/*
 * Wraps another GPU color provider so saturation writes are journaled. Probes go straight to the
 * wrapped provider, and a saturation write is recorded under the display's stable id, with the
 * requested percentage and origin, only when the wrapped call reports success.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>数字色彩真实写入成功后记账；探测透传。</summary>
public sealed class RecordingGpuColorProvider : IGpuColorProvider
{
    private readonly IGpuColorProvider _inner;
    private readonly IWriteJournal _journal;

    public RecordingGpuColorProvider(IGpuColorProvider inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
        => _inner.ProbeAsync(target, cancellationToken);

    public async Task<MonitorOperationResult> SetSaturationAsync(
        MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        // The origin is read before the await, so the journal gets the context that was in effect
        // when the write was requested.
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetSaturationAsync(target, percentage, cancellationToken);
        if (result.Status == OperationStatus.Succeeded)
        {
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.Saturation), percentage, origin);
        }
        return result;
    }
}
