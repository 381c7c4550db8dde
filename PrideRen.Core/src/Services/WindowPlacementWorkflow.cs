/*
 * Status values for a window placement result and for the native placement step behind it.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public enum WindowPlacementResultStatus
{
    Success,
    Skipped,
    Partial,
    CorrectedAfterScaleChange
}

public enum WindowPlacementNativeStatus
{
    Success,
    AccessDenied,
    Failed,
    Skipped
}
