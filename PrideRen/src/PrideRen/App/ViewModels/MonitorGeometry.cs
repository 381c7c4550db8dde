using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Size texts of a monitor for the flyout and the settings.
/// </summary>
internal static class MonitorGeometry
{
    /// <summary>
    /// The active mode's resolution, else the reported resolution, else the desktop bounds, as
    /// "1920 × 1080"; null when none is known.
    /// </summary>
    public static string? FormatActiveResolution(MonitorSnapshot snapshot)
    {
        ScreenResolution? resolution = snapshot.DisplayModes?.Current.Resolution ?? snapshot.Resolution?.Current;
        if (resolution is not null)
            return $"{resolution.Width} × {resolution.Height}";
        return snapshot.Bounds is { } bounds ? $"{bounds.Width} × {bounds.Height}" : null;
    }
}
