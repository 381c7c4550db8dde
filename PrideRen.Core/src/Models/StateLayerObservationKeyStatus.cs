/*
 * Possible per-key statuses for a state layer observation, running from Ignored to Failed.
 */
namespace PrideRen.Core.Models;

public enum StateLayerObservationKeyStatus
{
    Ignored,
    UserOverride,
    Reasserted,
    AlreadyDesired,
    NotOwned,
    Unattributed,
    ForeignState,
    Failed
}
