namespace PrideRen.Core.Models;

/// <summary>A display's rectangle on the virtual desktop; Right and Bottom are exclusive.</summary>
public sealed record DisplayBounds(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    public int HorizontalCenter => Left + Width / 2;
}
