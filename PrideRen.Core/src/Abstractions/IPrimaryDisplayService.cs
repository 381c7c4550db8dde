/*
 * Makes one monitor the primary display, and the call also receives the list of currently active
 * monitors.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IPrimaryDisplayService
{
    Task<MonitorOperationResult> SetPrimaryAsync(
        MonitorSnapshot target,
        IReadOnlyList<MonitorSnapshot> activeMonitors,
        CancellationToken cancellationToken = default);
}
