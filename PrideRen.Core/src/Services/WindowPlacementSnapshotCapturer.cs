/*
 * Turns the windows currently on screen into per-application placements, each naming a display and
 * a Left, Right or Full zone. Capture reads display work areas from the backend, falling back to
 * monitor bounds, then walks the eligible windows. Minimized, empty-sized, unidentifiable and
 * repeated applications are dropped. For each remaining window, ChooseDisplay picks a display and
 * ChooseZone classifies the window within that display's work area.
 */
using PrideRen.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrideRen.Core.Services;

public sealed record CapturedWindowPlacement(
    WindowPlacementApplicationIdentity Identity,
    string ApplicationName,
    string DisplayStableId,
    string Zone);

public static class WindowPlacementSnapshotCapturer
{
    public static IReadOnlyList<CapturedWindowPlacement> Capture(
        IWindowPlacementBackend backend,
        IReadOnlyList<MonitorSnapshot> monitors)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(monitors);

        // When the backend reports no geometry, each monitor with positive-size bounds is used
        // instead, its full bounds standing in for the work area.
        var geometry = backend.ReadGeometry(monitors);
        if (geometry.Count == 0)
        {
            geometry = monitors
                .Where(static monitor => monitor.Bounds is { Width: > 0, Height: > 0 })
                .Select(static monitor => new WindowPlacementGeometry(
                    monitor.Identity.StableId,
                    monitor.Identity.DisplayPath,
                    new WindowPlacementRect(
                        monitor.Bounds!.Left,
                        monitor.Bounds.Top,
                        monitor.Bounds.Right,
                        monitor.Bounds.Bottom)))
                .ToArray();
        }

        // With no display to assign to, no window is enumerated.
        if (geometry.Count == 0)
        {
            return Array.Empty<CapturedWindowPlacement>();
        }

        var captured = new List<CapturedWindowPlacement>();
        // Keyed by StableKey ignoring case, so only the first window enumerated for an application
        // is captured and later windows of the same app are skipped.
        var seenIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var window in backend.EnumerateAllEligibleWindows())
        {
            // Minimized windows cannot be assigned to a display; skip them.
            if (window.IsMinimized)
            {
                continue;
            }

            if (window.CurrentBounds is not { Width: > 0, Height: > 0 } currentBounds)
            {
                continue;
            }

            var identity = CreateIdentity(window);
            if (identity is null || !seenIdentities.Add(identity.StableKey))
            {
                continue;
            }

            var display = ChooseDisplay(currentBounds, geometry);
            if (display is null)
            {
                continue;
            }

            var zone = ChooseZone(currentBounds, display.WorkArea, window.IsMaximized);
            var name = CreateName(window);
            captured.Add(new CapturedWindowPlacement(identity, name, display.DisplayStableId, zone));
        }

        return captured;
    }

    /// <summary>
    /// Maximized windows, and any work area with no width or height, count as Full; otherwise only
    /// windows at most 0.62 of the work-area width are placed by their horizontal center.
    /// </summary>
    internal static string ChooseZone(WindowPlacementRect windowBounds, WindowPlacementRect workArea, bool isMaximized)
    {
        if (isMaximized || workArea.Width <= 0 || workArea.Height <= 0)
        {
            return Localization.Strings.WindowPlacementZoneFull;
        }

        var width = (double)windowBounds.Width / workArea.Width;
        // Example: on a work area starting at 0 and 1920 wide, a window from 0 to 900 has width
        // ratio 0.47 and center 450/1920 = 0.23, so it is Left; a window from 1000 to 1900 has
        // center 0.76, so it is Right.
        if (width <= 0.62)
        {
            var center = ((windowBounds.Left + windowBounds.Right) / 2d - workArea.Left) / workArea.Width;
            if (center <= 0.45)
            {
                return Localization.Strings.WindowPlacementZoneLeft;
            }

            // A narrow window centered between 0.45 and 0.55, such as 600 to 1300 with center
            // 0.49, falls through to Full, as does any wider window.
            if (center >= 0.55)
            {
                return Localization.Strings.WindowPlacementZoneRight;
            }
        }

        return Localization.Strings.WindowPlacementZoneFull;
    }

    /// <summary>
    /// Picks the display whose work area shares the largest area with the window; the strict
    /// greater-than keeps the earlier display on a tie.
    /// </summary>
    private static WindowPlacementGeometry? ChooseDisplay(
        WindowPlacementRect windowBounds,
        IReadOnlyList<WindowPlacementGeometry> monitors)
    {
        WindowPlacementGeometry? bestOverlap = null;
        long bestOverlapArea = 0;
        foreach (var monitor in monitors)
        {
            var left = Math.Max(windowBounds.Left, monitor.WorkArea.Left);
            var top = Math.Max(windowBounds.Top, monitor.WorkArea.Top);
            var right = Math.Min(windowBounds.Right, monitor.WorkArea.Right);
            var bottom = Math.Min(windowBounds.Bottom, monitor.WorkArea.Bottom);
            if (right <= left || bottom <= top)
            {
                continue;
            }

            // Cast to long before multiplying so a large width times height cannot overflow int.
            var area = (long)(right - left) * (bottom - top);
            if (area > bestOverlapArea)
            {
                bestOverlapArea = area;
                bestOverlap = monitor;
            }
        }

        if (bestOverlap is not null)
        {
            return bestOverlap;
        }

        // With no overlap at all, the display whose work-area center is nearest the window center
        // by squared distance wins; null comes only from an empty list.
        var centerX = (windowBounds.Left + windowBounds.Right) / 2d;
        var centerY = (windowBounds.Top + windowBounds.Bottom) / 2d;
        return monitors
            .OrderBy(monitor =>
            {
                var dx = centerX - ((monitor.WorkArea.Left + monitor.WorkArea.Right) / 2d);
                var dy = centerY - ((monitor.WorkArea.Top + monitor.WorkArea.Bottom) / 2d);
                return (dx * dx) + (dy * dy);
            })
            .FirstOrDefault();
    }

    /// <summary>
    /// A normalized AUMID takes priority and needs no path; otherwise a path is required, a
    /// versioned install identity is tried, and the exact path is the last resort.
    /// </summary>
    private static WindowPlacementApplicationIdentity? CreateIdentity(WindowPlacementWindow window)
    {
        var normalizedPath = ApplicationAutomationMatcher.NormalizeExecutablePath(window.ExecutablePath);
        var aumid = WindowPlacementIdentity.NormalizeAumid(window.ApplicationUserModelId);
        if (aumid.Length > 0)
        {
            return new WindowPlacementApplicationIdentity(
                WindowPlacementIdentityKind.PackagedAumid,
                normalizedPath,
                aumid,
                string.Empty,
                WindowPlacementIdentity.NormalizeExecutableName(normalizedPath));
        }

        if (normalizedPath.Length == 0)
        {
            return null;
        }

        if (WindowPlacementIdentity.TryCreateVersionedInstallIdentity(
            normalizedPath,
            out var versioned,
            out _))
        {
            return versioned;
        }

        return new WindowPlacementApplicationIdentity(
            WindowPlacementIdentityKind.ExactPath,
            normalizedPath,
            string.Empty,
            string.Empty,
            WindowPlacementIdentity.NormalizeExecutableName(normalizedPath));
    }

    /// <summary>
    /// Prefers the executable's file name without extension, then the window title, then the
    /// localized unknown-application text, each trimmed.
    /// </summary>
    private static string CreateName(WindowPlacementWindow window)
    {
        var fileName = Path.GetFileNameWithoutExtension(window.ExecutablePath ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName.Trim();
        }

        return string.IsNullOrWhiteSpace(window.Title)
            ? Localization.Strings.WindowPlacementDisplayNameUnknownApplication
            : window.Title.Trim();
    }
}
