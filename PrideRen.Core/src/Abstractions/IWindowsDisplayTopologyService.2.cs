/*
 * Reads and changes the Windows display topology; both calls take the saved monitor profiles, and
 * a mutation returns its own result object.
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
