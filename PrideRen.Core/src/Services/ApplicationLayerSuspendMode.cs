/*
 * Whether suspending an application layer restores the layer or abandons it.
 */
namespace PrideRen.Core.Services;

public enum ApplicationLayerSuspendMode
{
    Restore,
    Abandon
}
