/*
 * Outcome of restoring a state layer: succeeded, skipped or failed.
 */
namespace PrideRen.Core.Models;

public enum StateLayerRestoreStatus
{
    Succeeded,
    Skipped,
    Failed,
    Restored = Succeeded
}
