/*
 * Sets one monitor's display scaling as an unsigned whole-number percentage and reports the
 * outcome as a MonitorOperationResult.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IDisplayScaleService
{
    Task<MonitorOperationResult> SetScaleAsync(
        MonitorSnapshot target,
        uint percentage,
        CancellationToken cancellationToken = default);
}
