namespace PrideRen.App.Behaviors;

/// <summary>Result of one slider movement after applying soft snapping.</summary>
/// <param name="Value">Value the slider should show. This is still the native slider value.</param>
/// <param name="SnappedTo">Snap point currently captured by the cursor, or <c>null</c> when free.</param>
public readonly record struct SoftSnapResult(double Value, double? SnappedTo);

/// <summary>Pure hysteresis calculation: capture, then release with a larger radius.</summary>
public static class SoftSnapCalculator
{
    public static SoftSnapResult Apply(
        double rawValue,
        double? currentlySnappedTo,
        IReadOnlyList<double> snapPoints,
        double snapRadius,
        double releaseRadius)
    {
        // With no snap points the raw value passes through and any earlier capture is dropped.
        if (snapPoints.Count == 0)
        {
            return new SoftSnapResult(rawValue, null);
        }

        // Hysteresis relative to the point already captured, so the thumb does not jitter at the edge.
        if (currentlySnappedTo is { } snapped && Math.Abs(rawValue - snapped) <= releaseRadius)
        {
            return new SoftSnapResult(snapped, snapped);
        }

        var nearest = FindNearest(rawValue, snapPoints);
        return Math.Abs(rawValue - nearest) <= snapRadius
            ? new SoftSnapResult(nearest, nearest)
            : new SoftSnapResult(rawValue, null);
    }

    private static double FindNearest(double value, IReadOnlyList<double> snapPoints)
    {
        // Ties keep the earlier point because only a strictly smaller distance replaces it.
        var nearest = snapPoints[0];
        var nearestDistance = Math.Abs(value - nearest);
        for (var i = 1; i < snapPoints.Count; i++)
        {
            var distance = Math.Abs(value - snapPoints[i]);
            if (distance < nearestDistance)
            {
                nearest = snapPoints[i];
                nearestDistance = distance;
            }
        }

        return nearest;
    }
}
