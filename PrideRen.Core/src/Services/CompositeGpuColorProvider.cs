/*
 * Finds a GPU color path by probing each provider in list order and using the first one whose
 * probe reports support. No provider choice is kept between calls, so each saturation request
 * probes again and may reach a different provider.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// 등록된 순서대로 공급자를 탐색해 첫 가용 경로를 쓴다.
/// 가용 경로가 없으면 마지막 탐색 결과를, 공급자가 없으면 Unsupported 결과를 돌려준다.
/// </summary>
public sealed class CompositeGpuColorProvider(IReadOnlyList<IGpuColorProvider> providers) : IGpuColorProvider
{
    public async Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        // This stays null only when the loop body never runs, which is how the fallback below
        // tells an empty list from one where every provider is unsupported.
        GpuColorCapability? capability = null;
        foreach (var provider in providers)
        {
            capability = await provider.ProbeAsync(target, cancellationToken);
            if (capability.IsSupported) return capability;
        }

        return capability ?? new GpuColorCapability(false, null, null, null, null, cn.en.cj());
    }

    public async Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        foreach (var provider in providers)
        {
            var capability = await provider.ProbeAsync(target, cancellationToken);
            if (!capability.IsSupported) continue;
            return await provider.SetSaturationAsync(target, percentage, cancellationToken);
        }

        // Unlike ProbeAsync, this path does not pass on the last probe's result; it reports
        // Unsupported even when providers exist but none is supported.
        return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unsupported, cn.en.cK());
    }
}
