/*
 * Reports a monitor's GPU colour capability through ProbeAsync and changes its saturation, given
 * as an unsigned percentage, through SetSaturationAsync.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IGpuColorProvider
{
    Task<GpuColorCapability> ProbeAsync(
        MonitorSnapshot target,
        CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> SetSaturationAsync(
        MonitorSnapshot target,
        uint percentage,
        CancellationToken cancellationToken = default);
}
