/*
 * Immutable result of observing a preset's state layer, holding one outcome per key and whether
 * the observation was ignored.
 */
namespace PrideRen.Core.Models;

public sealed class StateLayerObservationResult
{
    public StateLayerObservationResult(
        Guid presetId,
        WriteOrigin origin,
        IReadOnlyList<StateLayerObservationKeyResult> keys,
        bool wasIgnored = false)
    {
        PresetId = presetId;
        Origin = origin;
        // Copies the caller's list into a new read-only array, so later changes to the passed list
        // do not show here.
        Keys = Array.AsReadOnly(keys.ToArray());
        WasIgnored = wasIgnored;
    }

    public Guid PresetId { get; }

    public WriteOrigin Origin { get; }

    public IReadOnlyList<StateLayerObservationKeyResult> Keys { get; }

    public bool WasIgnored { get; }
}
