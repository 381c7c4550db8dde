/*
 * Lists the outcomes when observing a state-layer key's current value.
 */
namespace PrideRen.Core.Models;

public enum StateLayerObservationKeyStatus
{
    Ignored,
    UserOverride,
    Adopted,
    Reasserted,
    AlreadyDesired,
    NotOwned,
    Unattributed,
    ForeignState,
    Failed,
}
