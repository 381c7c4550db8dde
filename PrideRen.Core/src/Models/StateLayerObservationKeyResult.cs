/*
 * Reports a status, and optionally a message, for one write key.
 */
namespace PrideRen.Core.Models;

public sealed record StateLayerObservationKeyResult(
    WriteKey Key,
    StateLayerObservationKeyStatus Status,
    string? Message = null);
