/*
 * Status values for a state layer's baseline capture and apply steps, and whether topology retains
 * pending restores.
 */
namespace PrideRen.Core.Models;

public enum StateLayerBaselineStatus
{
    NotAttempted,
    Captured,
    Unavailable,
    Failed
}

public enum StateLayerApplyStatus
{
    NotAttempted,
    Succeeded,
    Skipped,
    Failed,
    /// <summary>The value was already in place, so nothing was written.</summary>
    Confirmed,
    Applied = Succeeded,
    NotApplied = NotAttempted
}

public enum StateLayerTopologyRetention
{
    None,
    RetainPendingRestores,
    Retain = RetainPendingRestores
}
