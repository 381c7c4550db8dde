/*
 * Reads display modes for a device name through EnumDisplaySettingsEx and turns them into the
 * mode, resolution, refresh-rate and bounds values the other services use. ReadDisplayModes
 * enumerates every mode and passes them, along with the current one, to BuildModeState. The
 * sorted, deduplicated list it produces feeds BuildResolutionState and BuildRefreshRateState.
 */
using System.Runtime.InteropServices;
using App.Displays;
using PrideRen.Core.Models;

namespace Brightness.Backends;

internal static class DisplayModeQuery
{
    internal static DisplayModeState? ReadDisplayModes(string deviceName)
    {
        if (!TryGetCurrentMode(deviceName, out var current))
            return null;

        // A current mode with no size, or with a frequency of 0 or 1, is not treated as usable, so
        // no list is built at all.
        if (current.PelsWidth <= 0 ||
            current.PelsHeight <= 0 ||
            current.DisplayFrequency <= 1)
        {
            return null;
        }

        var modes = new List<ScreenDisplayMode>();
        var index = 0U;
        while (true)
        {
            // Each call gets a fresh struct with Size set, which the native call reads.
            // Enumeration ends at the first index it rejects, and entries with no size or a
            // frequency of 1 or less are skipped.
            var mode = new DeviceModeInfo
            {
                Size = (short)Marshal.SizeOf<DeviceModeInfo>()
            };
            if (!NativeMethods.EnumDisplaySettingsEx(
                    deviceName,
                    index,
                    ref mode,
                    0U))
            {
                break;
            }

            if (mode.PelsWidth > 0 &&
                mode.PelsHeight > 0 &&
                mode.DisplayFrequency > 1)
            {
                modes.Add(new ScreenDisplayMode(
                    new ScreenResolution(mode.PelsWidth, mode.PelsHeight),
                    mode.DisplayFrequency));
            }

            index++;
        }

        return BuildModeState(
            new ScreenDisplayMode(
                new ScreenResolution(current.PelsWidth, current.PelsHeight),
                current.DisplayFrequency),
            modes);
    }

    internal static DisplayModeState BuildModeState(
        ScreenDisplayMode current,
        IEnumerable<ScreenDisplayMode> availableModes)
    {
        // Appending the current mode guarantees it appears in the list. Because it comes last, an
        // enumerated entry with the same width, height and rounded rate wins the deduplication.
        var combinedModes = availableModes.Append(current);
        // Modes are ordered by largest pixel area first, then wider, then faster: 2560x1440 comes
        // before 1920x1200, which comes before 1920x1080, and 1920x1080 comes before 1080x1920.
        var modes = combinedModes
            .DistinctBy(mode => (
                mode.Resolution.Width,
                mode.Resolution.Height,
                (int)Math.Round(mode.RefreshRateHertz)))
            .OrderByDescending(mode => mode.Resolution.Width * mode.Resolution.Height)
            .ThenByDescending(mode => mode.Resolution.Width)
            .ThenByDescending(mode => mode.RefreshRateHertz)
            .ToArray();

        return new DisplayModeState(current, modes);
    }

    internal static ResolutionState BuildResolutionState(DisplayModeState displayModes)
    {
        // Uses the same area-then-width order, with one entry per distinct resolution and no
        // refresh rate.
        var resolutions = displayModes.AvailableModes
            .Select(mode => mode.Resolution)
            .Distinct()
            .OrderByDescending(resolution => resolution.Width * resolution.Height)
            .ThenByDescending(resolution => resolution.Width)
            .ToArray();

        return new ResolutionState(displayModes.Current.Resolution, resolutions);
    }

    internal static RefreshRateState BuildRefreshRateState(DisplayModeState displayModes)
    {
        // Only the rates listed for the current resolution are offered.
        return new RefreshRateState(
            displayModes.Current.RefreshRateHertz,
            displayModes.RefreshRatesFor(displayModes.Current.Resolution));
    }

    internal static bool TryGetCurrentMode(string deviceName, out DeviceModeInfo current)
    {
        // On failure the struct still comes back initialised, with Size set.
        current = new DeviceModeInfo
        {
            Size = (short)Marshal.SizeOf<DeviceModeInfo>()
        };

        return NativeMethods.EnumDisplaySettingsEx(
            deviceName,
            NativeMethods.EnumCurrentSettings,
            ref current,
            0U);
    }

    internal static DisplayBounds? GetDisplayBounds(string deviceName)
    {
        if (!TryGetCurrentMode(deviceName, out var current))
            return null;

        return ToDisplayBounds(current);
    }

    internal static DisplayBounds? ToDisplayBounds(DeviceModeInfo current)
    {
        if (current.PelsWidth <= 0 || current.PelsHeight <= 0)
            return null;

        // Right and bottom are position plus size, so a 1920x1080 display at (-1920, 0) spans
        // -1920 to 0 horizontally and 0 to 1080 vertically.
        return new DisplayBounds(
            current.PositionX,
            current.PositionY,
            current.PositionX + current.PelsWidth,
            current.PositionY + current.PelsHeight);
    }
}
