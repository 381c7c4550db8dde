/*
 * Holds the enums for state layers: a layer's priority, whether a setting may take part in a
 * layer, the outcome of baseline capture, apply and restore steps, and whether topology changes
 * keep pending restores.
 */
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

/// <summary>
/// Members are declared from lowest to highest, so their numeric values rise with priority.
/// </summary>
public enum StateLayerPriority
{
    Low,
    Normal,
    High,
    Highest,
}

public enum StateLayerEligibility
{
    Eligible,
    ApplyOnce,
    NonLayerEligible,
    VcpDiscrete,
    LegacyVcp,
    VcpBrightnessAlias,
    ResolutionIssue,
}

public enum StateLayerBaselineStatus
{
    NotAttempted,
    Captured,
    Unavailable,
    Failed,
}

public enum StateLayerApplyStatus
{
    NotAttempted,
    Succeeded,
    Skipped,
    Failed,
}

public enum StateLayerRestoreStatus
{
    Succeeded,
    Skipped,
    Failed,
}

public enum StateLayerTopologyRetention
{
    None,
    RetainPendingRestores,
}
