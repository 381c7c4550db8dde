/*
 * Tracks at most one application-priority layer id in front of StateLayerCoordinator, which holds
 * the layers themselves. Activate, deactivate and abandon calls go to the coordinator. Afterwards
 * the local id is set or cleared by asking coordinator.GetLayer whether the layer still exists, so
 * tracking follows the coordinator even when a call throws. The id is copied under
 * activeLayerLock, and the awaited work runs outside the lock. Activation and topology
 * reconciliation pass the current monitor snapshots from monitorReader.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Task = System.Threading.Tasks.Task;

namespace Adapters;

/// <summary>唯一可激活和停用应用层状态层的窄控制入口。</summary>
internal sealed class ApplicationLayerController : IApplicationLayerController
{
    private readonly StateLayerCoordinator coordinator;
    private readonly IMonitorSnapshotSource monitorReader;
    private readonly object activeLayerLock = new();
    /// <summary>
    /// Null when no layer is tracked; read and written only under activeLayerLock.
    /// </summary>
    private Guid? activeLayerId;

    /// <summary>初始化应用层状态层控制器。</summary>
    public ApplicationLayerController(
        StateLayerCoordinator coordinator,
        IMonitorSnapshotSource monitorReader)
    {
        this.coordinator = coordinator;
        this.monitorReader = monitorReader;
    }

    /// <summary>只返回协调器仍认可的应用层状态层标识。</summary>
    public Guid? ActiveLayerId
    {
        get
        {
            Guid? trackedLayerId;
            lock (activeLayerLock)
            {
                trackedLayerId = activeLayerId;
            }

            if (trackedLayerId is not { } layerId)
            {
                return null;
            }

            // A tracked id the coordinator no longer knows reads as null here, but the field
            // itself is not cleared by this getter.
            return coordinator.GetLayer(layerId) is null ? null : layerId;
        }
    }

    internal StateLayerSnapshot? ActiveLayer
    {
        get
        {
            // Looks the layer up twice (once inside ActiveLayerId, once below), so the result can
            // still be null if the layer disappears in between.
            if (ActiveLayerId is not { } layerId)
            {
                return null;
            }

            return coordinator.GetLayer(layerId);
        }
    }

    /// <summary>激活应用命中预设的应用层覆盖层。</summary>
    public async Task ActivateAsync(
        Guid layerId,
        Preset preset,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await coordinator.ActivateAsync(
                layerId,
                StateLayerPriority.Application,
                preset,
                monitorReader.GetSnapshots(),
                cancellationToken);
            // An inactive result leaves tracking unchanged, so any previously tracked id stays in
            // place.
            if (result.IsActive)
            {
                TrackActiveLayer(layerId);
            }
        }
        catch
        {
            // On failure or cancellation the coordinator may already hold the layer; tracking it
            // lets a later DeactivateAsync or AbandonAsync still remove it before the exception is
            // rethrown.
            if (coordinator.GetLayer(layerId) is not null)
            {
                TrackActiveLayer(layerId);
            }

            throw;
        }
    }

    /// <summary>停用当前已跟踪的应用层覆盖层。</summary>
    public async Task DeactivateAsync(
        CancellationToken cancellationToken = default)
    {
        Guid? trackedLayerId;
        lock (activeLayerLock)
        {
            trackedLayerId = activeLayerId;
        }

        if (trackedLayerId is not { } layerId)
        {
            return;
        }

        try
        {
            await coordinator.DeactivateAsync(layerId, cancellationToken);
        }
        finally
        {
            // Runs even when deactivation throws; the id is cleared only once the coordinator no
            // longer has the layer, so a failed attempt leaves it tracked for another try.
            if (coordinator.GetLayer(layerId) is null)
            {
                ClearActiveLayer(layerId);
            }
        }
    }

    /// <summary>中止已跟踪的应用层覆盖层，避免让背景层承担未知运行时命中语义。</summary>
    public async Task AbandonAsync(
        CancellationToken cancellationToken = default)
    {
        Guid? trackedLayerId;
        lock (activeLayerLock)
        {
            trackedLayerId = activeLayerId;
        }

        if (trackedLayerId is not { } layerId)
        {
            return;
        }

        try
        {
            await coordinator.AbandonAsync(layerId, cancellationToken);
        }
        finally
        {
            // Same rule as deactivation: tracking is dropped only when the coordinator has
            // actually removed the layer.
            if (coordinator.GetLayer(layerId) is null)
            {
                ClearActiveLayer(layerId);
            }
        }
    }

    /// <summary>基于完整设备快照协调协调器层级拓扑。</summary>
    public Task<StateLayerTopologyResult> ReconcileTopologyAsync(
        CancellationToken cancellationToken = default)
        => coordinator.ReconcileTopologyAsync(
            monitorReader.GetSnapshots(),
            cancellationToken);

    /// <summary>把真实触发命中的完整成功切换交给协调器仲裁。</summary>
    public Task<StateLayerObservationResult> ObservePresetAppliedAsync(
        PresetAppliedNotification notification,
        CancellationToken cancellationToken = default)
        => coordinator.HandlePresetAppliedAsync(
            notification,
            cancellationToken);

    private void TrackActiveLayer(Guid layerId)
    {
        lock (activeLayerLock)
        {
            activeLayerId = layerId;
        }
    }

    private void ClearActiveLayer(Guid layerId)
    {
        lock (activeLayerLock)
        {
            // Compare-and-clear, so an id tracked by an activation that completed in the meantime
            // is not erased.
            if (activeLayerId == layerId)
            {
                activeLayerId = null;
            }
        }
    }
}
