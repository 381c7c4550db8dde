// Decorators that record successful writes into the write journal. They pass
// every call through to the wrapped service and, when the write succeeded,
// record it once in the journal together with the current write origin.
using System;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// HDR decorator. Probes pass straight through and are never journaled. Only an enable or disable
/// that comes back Success is recorded, keyed by the monitor's stable id.
/// </summary>
public sealed class RecordingHdrService : IHdrService
{
    private readonly IHdrService inner;
    private readonly IWriteJournal journal;

    public RecordingHdrService(IHdrService inner, IWriteJournal journal)
    {
        this.inner = inner;
        this.journal = journal;
    }

    public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        return inner.ProbeAsync(target, cancellationToken);
    }

    public async Task<MonitorOperationResult> SetHdrEnabledAsync(
        MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default)
    {
        // Read the origin before awaiting the inner write so the journal gets the origin in effect
        // when the call started, even if the context changes during the await.
        var origin = WriteOriginContext.Current;
        MonitorOperationResult result = await inner.SetHdrEnabledAsync(target, enabled, cancellationToken);
        // Any other status records nothing, and an exception from the inner service propagates
        // with no journal entry.
        if (result.Status == MonitorOperationStatus.Success)
        {
            journal.Record(
                new WriteKey(target.Identity.StableId, SettingKind.Hdr), enabled, origin);
        }

        return result;
    }
}

/// <summary>Records successful software-color writes for restore/conflict tracking.</summary>
public sealed class RecordingGpuColorProvider : IGpuColorProvider
{
    private readonly IGpuColorProvider inner;
    private readonly IWriteJournal journal;

    public RecordingGpuColorProvider(IGpuColorProvider inner, IWriteJournal journal)
    {
        this.inner = inner;
        this.journal = journal;
    }

    public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        return inner.ProbeAsync(target, cancellationToken);
    }

    public async Task<MonitorOperationResult> SetSaturationAsync(
        MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        // Same capture-before-await rule as the HDR write. The recorded value is the requested
        // percentage, not a value read back from the device.
        var origin = WriteOriginContext.Current;
        MonitorOperationResult result = await inner.SetSaturationAsync(target, percentage, cancellationToken);
        if (result.Status == MonitorOperationStatus.Success)
        {
            journal.Record(
                new WriteKey(target.Identity.StableId, SettingKind.Saturation), percentage, origin);
        }

        return result;
    }
}

/// <summary>Records successful software-gamma applications and baseline restores.</summary>
public sealed class RecordingSoftwareGammaProvider : ISoftwareGammaProvider
{
    private readonly ISoftwareGammaProvider inner;
    private readonly IWriteJournal journal;

    public RecordingSoftwareGammaProvider(ISoftwareGammaProvider inner, IWriteJournal journal)
    {
        this.inner = inner;
        this.journal = journal;
    }

    public Task<SoftwareGammaCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        return inner.ProbeAsync(target, cancellationToken);
    }

    public async Task<MonitorOperationResult> SetFactorAsync(
        MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default)
    {
        var origin = WriteOriginContext.Current;
        MonitorOperationResult result = await inner.SetFactorAsync(target, factor, optedIn, cancellationToken);
        // Success for gamma is judged by WasApplied rather than by the Status value.
        if (result.WasApplied)
        {
            journal.Record(new WriteKey(target.Identity.StableId, SettingKind.SoftwareGamma), factor, origin);
        }

        return result;
    }

    /// <summary>
    /// Baseline restore in the same journal key (success = WasApplied); records the
    /// neutral factor 1.0.
    /// </summary>
    public async Task<MonitorOperationResult> RestoreBaselineAsync(
        MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        // Captured before the await for the same reason as in SetFactorAsync.
        var origin = WriteOriginContext.Current;
        MonitorOperationResult result = await inner.RestoreBaselineAsync(target, cancellationToken);
        if (result.WasApplied)
        {
            journal.Record(
                new WriteKey(target.Identity.StableId, SettingKind.SoftwareGamma), 1.0, origin);
        }

        return result;
    }
}
