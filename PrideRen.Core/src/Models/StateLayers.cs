/*
 * Immutable result and snapshot types for state layers. They record which write keys a topology
 * change drops, leaves in place or retains, and the per-key outcomes of activating and
 * deactivating a layer. They also hold a point-in-time view of a layer's keys with its priority
 * and retention. Each class constructor copies the lists it receives into new read-only arrays, so
 * later changes to the caller's collections never show through. The records carry per-key details,
 * and the classes group them under a layer and preset id.
 */
using System.Diagnostics.CodeAnalysis;

namespace PrideRen.Core.Models;

public sealed class StateLayerTopologyResult
{
    public StateLayerTopologyResult(
        IReadOnlyList<WriteKey> droppedKeys,
        IReadOnlyList<WriteKey> remainingKeys,
        IReadOnlyList<WriteKey>? retainedKeys = null)
    {
        // ToArray takes a private copy before wrapping, so the exposed list stays fixed even if
        // the caller later edits the collection passed in.
        DroppedKeys = Array.AsReadOnly(droppedKeys.ToArray());
        RemainingKeys = Array.AsReadOnly(remainingKeys.ToArray());
        // A null retainedKeys becomes an empty list, so RetainedKeys is never null.
        RetainedKeys = Array.AsReadOnly((retainedKeys ?? []).ToArray());
    }

    public IReadOnlyList<WriteKey> DroppedKeys { get; }

    public IReadOnlyList<WriteKey> RemainingKeys { get; }

    public IReadOnlyList<WriteKey> RetainedKeys { get; }
}

public sealed record StateLayerActivationKeyResult(
    WriteKey Key,
    object? DesiredValue,
    StateLayerEligibility Eligibility,
    StateLayerBaselineStatus BaselineStatus,
    object? BaselineValue,
    StateLayerApplyStatus ApplyStatus,
    bool IsControlled,
    string Message,
    long? FenceSequence = null);

public sealed class StateLayerActivationResult
{
    public StateLayerActivationResult(
        Guid layerId,
        Guid presetId,
        IReadOnlyList<StateLayerActivationKeyResult> keys,
        bool isActive)
    {
        LayerId = layerId;
        PresetId = presetId;
        Keys = Array.AsReadOnly(keys.ToArray());
        IsActive = isActive;
    }

    public Guid LayerId { get; }

    public Guid PresetId { get; }

    public IReadOnlyList<StateLayerActivationKeyResult> Keys { get; }

    public bool IsActive { get; }
}

public sealed record StateLayerRestoreKeyResult(
    WriteKey Key,
    object? BaselineValue,
    StateLayerRestoreStatus Status,
    string Message);

public sealed class StateLayerDeactivationResult
{
    /// <summary>
    /// Unlike activation results, the layer and preset ids may be null here.
    /// </summary>
    public StateLayerDeactivationResult(
        Guid? layerId,
        Guid? presetId,
        IReadOnlyList<StateLayerRestoreKeyResult> keys,
        IReadOnlyList<WriteKey>? pendingKeys = null)
    {
        LayerId = layerId;
        PresetId = presetId;
        Keys = Array.AsReadOnly(keys.ToArray());
        // As with RetainedKeys, a null pendingKeys yields an empty list rather than null.
        PendingKeys = Array.AsReadOnly((pendingKeys ?? []).ToArray());
    }

    public Guid? LayerId { get; }

    public Guid? PresetId { get; }

    public IReadOnlyList<StateLayerRestoreKeyResult> Keys { get; }

    public IReadOnlyList<WriteKey> PendingKeys { get; }
}

public sealed record StateLayerKeyState(
    WriteKey Key,
    object? BaselineValue,
    object? DesiredValue,
    PresetTransition ActivationTransition,
    StateLayerApplyStatus ApplyStatus,
    bool IsControlled,
    bool IsEffective,
    long? FenceSequence = null);

public sealed class StateLayerSnapshot
{
    /// <summary>
    /// Priority defaults to Normal and Retention to None when the caller omits them.
    /// </summary>
    public StateLayerSnapshot(
        Guid layerId,
        Guid presetId,
        IReadOnlyList<StateLayerKeyState> keys,
        StateLayerPriority priority = StateLayerPriority.Normal,
        StateLayerTopologyRetention retention = StateLayerTopologyRetention.None)
    {
        LayerId = layerId;
        PresetId = presetId;
        Keys = Array.AsReadOnly(keys.ToArray());
        Priority = priority;
        Retention = retention;
    }

    public Guid LayerId { get; }

    public Guid PresetId { get; }

    public IReadOnlyList<StateLayerKeyState> Keys { get; }

    public StateLayerPriority Priority { get; }

    public StateLayerTopologyRetention Retention { get; }
}
