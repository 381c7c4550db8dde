using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// A display: its device name and its virtual-desktop bounds.
/// </summary>
/// <param name="DeviceName">The device name that addresses this display.</param>
/// <param name="Bounds">The absolute virtual-desktop rectangle of the display.</param>
public sealed record DisplayLayoutEntry(string DeviceName, DisplayBounds Bounds)
{
    /// <summary>True when this display is the topology's primary (anchored at the desktop origin).</summary>
    public bool IsPrimary => Bounds is not null && Bounds.Left == 0 && Bounds.Top == 0;
}

/// <summary>Re-solves a captured topology for one display's new size, preserving every other relative seam.</summary>
public static class DisplayLayoutPreservation
{
    /// <summary>
    /// Returns a topology where <paramref name="targetDeviceName"/> keeps its anchor and takes the new
    /// <paramref name="width"/>/<paramref name="height"/>, every display sitting right of it or below it shifts so its
    /// seam follows the new edge (and a display both right and below shifts both ways), and nothing else moves. When
    /// shifting moved the topology's primary away from the desktop origin, the whole layout is shifted back so the
    /// primary sits at the origin again. Returns null when the device is absent or the size is not positive.
    /// </summary>
    public static IReadOnlyList<DisplayLayoutEntry>? Resize(
        IReadOnlyList<DisplayLayoutEntry> current, string targetDeviceName, int width, int height)
    {
        // Invalid input yields null rather than an exception.
        if (width <= 0 || height <= 0) return null;
        var target = current.FirstOrDefault(e =>
            string.Equals(e.DeviceName, targetDeviceName, StringComparison.OrdinalIgnoreCase));
        if (target is null) return null;

        // Example: a 1920x1080 target resized to 2560x1440 gives deltaX 640 and deltaY 360, so a
        // display whose Left is 1920 moves to Left 2560.
        var deltaX = width - target.Bounds.Width;
        var deltaY = height - target.Bounds.Height;
        var resolved = new DisplayLayoutEntry[current.Count];
        for (var i = 0; i < current.Count; i++)
        {
            var entry = current[i];
            // Matches case-insensitively, like the lookup above, so every entry whose name differs
            // only in case is resized too.
            if (string.Equals(entry.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase))
            {
                resolved[i] = entry with
                {
                    Bounds = new DisplayBounds(entry.Bounds.Left, entry.Bounds.Top,
                        entry.Bounds.Left + width, entry.Bounds.Top + height)
                };
                continue;
            }

            // Only a display entirely right of the target's old column or entirely below its old row shifts, so a neighbour
            // straddling the seam is left in place.
            var shiftX = entry.Bounds.Left >= target.Bounds.Right ? deltaX : 0;
            // Both tests use the target's old bounds, before the resize.
            var shiftY = entry.Bounds.Top >= target.Bounds.Bottom ? deltaY : 0;
            // Unmoved entries are reused as the same instance.
            resolved[i] = shiftX == 0 && shiftY == 0 ? entry : entry with { Bounds = Shift(entry.Bounds, shiftX, shiftY) };
        }

        // The primary display must stay anchored at the origin; if it moved, the whole layout is carried back with it.
        var primaryIndex = -1;
        // The primary is taken from the input layout. If no display sits at the origin, nothing is
        // re-anchored. Example: a primary at Left 1920 that shifted to 2560 moves the whole layout
        // by -2560.
        for (var i = 0; i < current.Count; i++)
            if (current[i].IsPrimary) { primaryIndex = i; break; }
        if (primaryIndex < 0) return resolved;

        var anchor = resolved[primaryIndex].Bounds;
        if (anchor is not null && anchor.Left == 0 && anchor.Top == 0) return resolved;
        return resolved.Select(e => e with { Bounds = Shift(e.Bounds, -anchor.Left, -anchor.Top) }).ToArray();
    }

    private static DisplayBounds Shift(DisplayBounds bounds, int deltaX, int deltaY) =>
        new(bounds.Left + deltaX, bounds.Top + deltaY, bounds.Right + deltaX, bounds.Bottom + deltaY);
}
