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
    Failed
}

public enum StateLayerTopologyRetention
{
    None,
    RetainPendingRestores
}
