/*
 * Immutable split of write keys into dropped, remaining and retained groups.
 */
namespace PrideRen.Core.Models;

public sealed class StateLayerTopologyResult
{
    public StateLayerTopologyResult(
        IReadOnlyList<WriteKey> droppedKeys,
        IReadOnlyList<WriteKey> remainingKeys,
        IReadOnlyList<WriteKey>? retainedKeys = null)
    {
        // Each list is copied into its own read-only array, detached from the caller's
        // collections.
        DroppedKeys = Array.AsReadOnly(droppedKeys.ToArray());
        RemainingKeys = Array.AsReadOnly(remainingKeys.ToArray());
        // A null retained list becomes an empty one, so RetainedKeys is never null.
        RetainedKeys = Array.AsReadOnly((retainedKeys ?? []).ToArray());
    }

    public IReadOnlyList<WriteKey> DroppedKeys { get; }

    public IReadOnlyList<WriteKey> RemainingKeys { get; }

    public IReadOnlyList<WriteKey> RetainedKeys { get; }
}
