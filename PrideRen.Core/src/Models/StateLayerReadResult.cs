/*
 * Pairs a monitor operation result with the value read, which may be null.
 */
namespace PrideRen.Core.Models;

public sealed record StateLayerReadResult(
    MonitorOperationResult Result,
    object? Value);
