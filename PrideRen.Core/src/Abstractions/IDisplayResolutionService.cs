/*
 * Sets one monitor's resolution from a width and a height and returns a MonitorOperationResult
 * that reports the outcome.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IDisplayResolutionService
{
    Task<MonitorOperationResult> SetResolutionAsync(
        MonitorSnapshot target,
        int width,
        int height,
        CancellationToken cancellationToken = default);
}
