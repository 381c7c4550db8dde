using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideRen.Core.Models;

/// <summary>
/// Pure form of "where refresh-rate combinations can come from": given a current mode
/// and the modes the OS reports as available, decide which refresh rates are valid
/// for a particular resolution.
///
/// <para>
/// Intentionally Core-side with no WPF or Win32 dependency — the OS enumeration maps
/// its results onto this record.
/// </para>
/// </summary>
public sealed record DisplayModeState(
    ScreenDisplayMode Current,
    IReadOnlyList<ScreenDisplayMode> AvailableModes)
{
    /// <summary>
    /// Distinct refresh rates the OS reports for <paramref name="resolution"/>, sorted
    /// descending. Multiple <see cref="ScreenDisplayMode"/> entries can share a refresh
    /// rate (e.g. different bit-depths); <see cref="IReadOnlyList{T}"/> carries one entry
    /// per rate, so the choice the user makes here doesn't depend on the bit-depth the
    /// OS happens to enumerate first.
    /// </summary>
    public IReadOnlyList<double> RefreshRatesFor(ScreenResolution resolution) =>
        AvailableModes
            .Where(mode => mode.Resolution == resolution)
            .Select(mode => mode.RefreshRateHertz)
            .Distinct()
            .OrderByDescending(hertz => hertz)
            .ToArray();

    /// <summary>True when the OS reports a usable mode at exactly this resolution + refresh rate.</summary>
    public bool Supports(ScreenResolution resolution, double hertz)
    {
        // Both sides are rounded to whole hertz so fractional rates match their nominal value. For
        // example, 59.94 and 60.0 both become 60. Two modes differing by under half a hertz
        // therefore count as the same rate.
        var rounded = (int)Math.Round(hertz);
        // An empty AvailableModes list makes this false for every input. Current is not consulted,
        // so a mode is only supported if it is also listed as available.
        return AvailableModes.Any(mode =>
            mode.Resolution == resolution && (int)Math.Round(mode.RefreshRateHertz) == rounded);
    }
}
