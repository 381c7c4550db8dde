using System.Collections.Generic;
using System.Linq;

namespace PrideRen.Core.Services;

/// <summary>
/// IsSuccess looks only at Partial statuses, so an empty Results list or a superseded arrangement
/// still reports success.
/// </summary>
public sealed record WindowPlacementApplicationResult(
    IReadOnlyList<WindowPlacementResult> Results,
    bool WasSuperseded = false
)
{
    /// <summary>
    /// Whether any target window resulted in a partial placement.
    /// </summary>
    public bool HasPartialFailure => Results.Any(result => result.Status == WindowPlacementResultStatus.Partial);

    /// <summary>
    /// Whether no target window resulted in a partial placement.
    /// This is the inverse of <see cref="HasPartialFailure"/>.
    /// </summary>
    public bool IsSuccess => !HasPartialFailure;
}
