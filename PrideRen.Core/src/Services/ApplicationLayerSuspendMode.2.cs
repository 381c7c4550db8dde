/*
 * Chooses whether suspending an application layer restores state or abandons it.
 */
namespace PrideRen.Core.Services;

public enum ApplicationLayerSuspendMode
{
    Restore,
    Abandon,
}
