/*
 * Decorates an HDR service the same way. Probes pass through untouched, and an HDR toggle is
 * journaled under the display's stable id, with its on/off value and origin, only when the wrapped
 * write returns Succeeded.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>HDR 写入经过 <see cref="IWriteJournal"/> 的装饰器：
/// 真实生效写成功则记账（与显示模式同一模型 —— 只有真实写入才记账）。探测直通。</summary>
public sealed class RecordingHdrService : IHdrService
{
    private readonly IHdrService _inner;
    private readonly IWriteJournal _journal;

    public RecordingHdrService(IHdrService inner, IWriteJournal journal)
    {
        _inner = inner;
        _journal = journal;
    }

    public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
        => _inner.ProbeAsync(target, cancellationToken);

    public async Task<MonitorOperationResult> SetHdrEnabledAsync(
        MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        var result = await _inner.SetHdrEnabledAsync(target, enabled, cancellationToken);
        // Any other status, or an exception from the wrapped call, leaves the journal untouched
        // and reaches the caller as is.
        if (result.Status == OperationStatus.Succeeded)
        {
            _journal.Record(new WriteKey(target.Identity.StableId, SettingKind.Hdr), enabled, origin);
        }
        return result;
    }
}
