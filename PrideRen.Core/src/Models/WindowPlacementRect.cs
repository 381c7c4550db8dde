namespace PrideRen.Core.Models;

/// <summary>Window-placement rectangle given by its edges; Width and Height are derived from them.</summary>
public readonly record struct WindowPlacementRect(int Left, int Top, int Right, int Bottom)
{
    public int Width
    {
        get
        {
            return Right - Left;
        }
    }

    public int Height
    {
        get
        {
            return Bottom - Top;
        }
    }

    /// <summary>Zone rectangle: "Full" is the whole range; "Left"/"Right" split it at its own horizontal midpoint.</summary>
    public WindowPlacementRect ForZone(string zone)
    {
        // Integer halving puts the odd pixel in the right half: Left 0, Right 101 gives 0–50 and
        // 50–101. Unknown zones fall back to the full rectangle.
        return zone switch
        {
            ApplicationText.WindowPlacementZoneFull => this,
            ApplicationText.WindowPlacementZoneLeft => new WindowPlacementRect(Left, Top, Left + Width / 2, Bottom),
            ApplicationText.WindowPlacementZoneRight => new WindowPlacementRect(Left + Width / 2, Top, Right, Bottom),
            _ => this,
        };
    }
}
