/*
 * Outcome of placing one application on a display zone; IsSuccess also accepts a correction made
 * after a scale change.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed record WindowPlacementResult(
    string ExecutablePath,
    string ApplicationName,
    string DisplayStableId,
    string Zone,
    WindowPlacementResultStatus Status,
    string Message
)
{
    public bool IsSuccess => Status is WindowPlacementResultStatus.Success or WindowPlacementResultStatus.CorrectedAfterScaleChange;
}
