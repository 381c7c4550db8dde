/*
 * Reports the Windows display topology as an inventory and applies a topology mutation. Both calls
 * take the caller's list of monitor profiles, and ApplyAsync returns a dedicated mutation result
 * instead of a MonitorOperationResult.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IWindowsDisplayTopologyService
{
    Task<WindowsDisplayTopologyInventory> GetInventoryAsync(
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken = default);

    Task<WindowsDisplayTopologyMutationResult> ApplyAsync(
        WindowsDisplayTopologyMutation mutation,
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken = default);
}
