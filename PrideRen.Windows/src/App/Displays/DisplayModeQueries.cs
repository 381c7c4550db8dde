/*
 * Reads the display modes of one display route through EnumDisplaySettingsEx and turns them into
 * the state objects the monitor services use. ReadDisplayModeState reads the current mode first,
 * then walks mode indexes from zero until the native call returns false. It drops entries with a
 * non-positive size or a frequency of 0 or 1 and hands the rest to CreateDisplayModeState, which
 * merges, de-duplicates and sorts them. CreateResolutionState and CreateRefreshRateState derive
 * narrower views from that result.
 */
using System.Runtime.InteropServices;
using PrideRen.Core.Models;

namespace App.Displays;

internal static class DisplayModeQueries
{
    /// <summary>
    /// Returns null when the current mode cannot be read or has no usable size or rate, so a
    /// returned state always holds a current mode with positive size and a frequency above 1.
    /// </summary>
    internal static DisplayModeState? ReadDisplayModeState(string routeKey)
    {
        if (!TryReadCurrentMode(routeKey, out DeviceModeInfo current)
            || current.PelsWidth <= 0
            || current.PelsHeight <= 0
            || current.DisplayFrequency <= 1)
        {
            return null;
        }

        List<ScreenDisplayMode> enumerated = [];
        // The loop has no upper bound and ends only when the native call finds no mode at the
        // index. Frequencies of 0 and 1 are skipped because they stand for the hardware default
        // rather than a real rate.
        for (uint index = 0; ; index++)
        {
            // A fresh struct with Size set is built for each index, because the native call reads
            // that field to know the structure's size.
            DeviceModeInfo mode = new() { Size = (short)Marshal.SizeOf<DeviceModeInfo>() };
            if (!NativeDisplayApi.EnumDisplaySettingsEx(routeKey, index, ref mode, 0))
                break;
            if (mode.PelsWidth <= 0 || mode.PelsHeight <= 0 || mode.DisplayFrequency <= 1)
                continue;
            enumerated.Add(new ScreenDisplayMode(
                new ScreenResolution(mode.PelsWidth, mode.PelsHeight),
                mode.DisplayFrequency));
        }

        return CreateDisplayModeState(
            new ScreenDisplayMode(new ScreenResolution(current.PelsWidth, current.PelsHeight), current.DisplayFrequency),
            enumerated);
    }

    internal static DisplayModeState? CreateDisplayModeState(
        ScreenDisplayMode current,
        IEnumerable<ScreenDisplayMode> enumerated)
    {
        // The current mode is appended so it is always in the list. Duplicates are keyed on width,
        // height and rounded hertz, so the first one seen wins and an enumerated entry beats the
        // appended current one. Sorting puts larger pixel areas first, then wider, then faster.
        // For example, 1920x1080 comes before 1080x1920 at equal area.
        ScreenDisplayMode[] normalized = enumerated
            .Append(current)
            .DistinctBy(mode => (
                mode.Resolution.Width,
                mode.Resolution.Height,
                (int)Math.Round(mode.RefreshRateHertz)))
            .OrderByDescending(mode => mode.Resolution.Width * mode.Resolution.Height)
            .ThenByDescending(mode => mode.Resolution.Width)
            .ThenByDescending(mode => mode.RefreshRateHertz)
            .ToArray();

        return new DisplayModeState(current, normalized);
    }

    /// <summary>
    /// Resolutions come from AvailableModes, which already include the current one, and are
    /// de-duplicated with ScreenResolution's default equality before being ordered by area, then
    /// width.
    /// </summary>
    internal static ResolutionState CreateResolutionState(DisplayModeState state) =>
        new(
            state.Current.Resolution,
            state.AvailableModes
                .Select(mode => mode.Resolution)
                .Distinct()
                .OrderByDescending(resolution => resolution.Width * resolution.Height)
                .ThenByDescending(resolution => resolution.Width)
                .ToArray());

    internal static RefreshRateState CreateRefreshRateState(DisplayModeState state) =>
        new(
            state.Current.RefreshRateHertz,
            state.RefreshRatesFor(state.Current.Resolution));

    /// <summary>
    /// The mode is always assigned, so callers can use it as the template they pass to
    /// ChangeDisplaySettingsEx.
    /// </summary>
    internal static bool TryReadCurrentMode(string routeKey, out DeviceModeInfo mode)
    {
        mode = new DeviceModeInfo { Size = (short)Marshal.SizeOf<DeviceModeInfo>() };
        return NativeDisplayApi.EnumDisplaySettingsEx(routeKey, NativeDisplayApi.ENUM_CURRENT_SETTINGS, ref mode, 0);
    }
}
