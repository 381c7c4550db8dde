/*
 * Sets one monitor's refresh rate in hertz, given as a double, and reports the outcome as a
 * MonitorOperationResult.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IDisplayRefreshRateService
{
    Task<MonitorOperationResult> SetRefreshRateAsync(
        MonitorSnapshot target,
        double hertz,
        CancellationToken cancellationToken = default);
}
