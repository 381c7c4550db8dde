/*
 * Reads a monitor's current HDR state through ProbeAsync and switches HDR on or off through
 * SetHdrEnabledAsync, which reports a MonitorOperationResult.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IHdrService
{
    Task<HdrState> ProbeAsync(
        MonitorSnapshot target,
        CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> SetHdrEnabledAsync(
        MonitorSnapshot target,
        bool enabled,
        CancellationToken cancellationToken = default);
}
