/*
 * Lists the possible outcomes of resolving the current foreground application.
 */
namespace PrideRen.Core.Models;

public enum ForegroundApplicationResolutionKind
{
    Unresolved,
    ResolvedUnidentified,
    Identified,
    Unavailable,
}
