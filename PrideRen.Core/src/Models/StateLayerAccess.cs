/*
 * Defines the data passed to and returned from state-layer access: a read result with its value,
 * the resolution context for a write, and per-key observation statuses for a preset.
 */
using System.Text.Json;

namespace PrideRen.Core.Models;

public sealed record StateLayerReadResult(MonitorOperationResult Result, object? Value);

public sealed record StateLayerWriteContext(ScreenResolution? EffectiveResolution = null, bool ResolutionChanged = false);

public sealed record StateLayerObservationKeyResult(
    WriteKey Key,
    StateLayerObservationKeyStatus Status,
    string? Message = null);

public sealed class StateLayerObservationResult(
    Guid presetId,
    WriteOrigin origin,
    IReadOnlyList<StateLayerObservationKeyResult> keys,
    bool wasIgnored = false)
{
    public Guid PresetId { get; } = presetId;
    public WriteOrigin Origin { get; } = origin;
    /// <summary>
    /// Copies the caller's list into a new array behind a read-only wrapper, so later changes to
    /// that list don't show through.
    /// </summary>
    public IReadOnlyList<StateLayerObservationKeyResult> Keys { get; } = Array.AsReadOnly(keys.ToArray());
    public bool WasIgnored { get; } = wasIgnored;
}
