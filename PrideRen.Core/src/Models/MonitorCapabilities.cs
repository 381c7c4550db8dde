using System.Collections.Generic;

namespace PrideRen.Core.Models;

/// <summary>Snapshot of what the connected monitor claims to support via DDC/CI.</summary>
/// <param name="InputSources">
/// Populated from the EDID-derived catalogue only when the monitor doesn't advertise
/// 0x60 itself and SP did not pick up a vendor-specific override — the EDID path is a
/// presence-only signal, so the picker flags those rows as not-yet-proven via
/// <see cref="InputSourcesAreFallback"/>.
/// </param>
/// <param name="AdjustableFeatures">
/// Every continuous VCP feature the monitor advertises in its MCCS capability string and
/// that SP successfully read. Audio, on-screen scaling, color gamut, RGB sub-pixel and
/// many more land here — the per-monitor settings view iterates this list to render one
/// slider per feature instead of hard-coding the brightness/contrast pair.
/// </param>
public sealed record MonitorCapabilities(
    bool SupportsDdcCi,
    bool SupportsBrightness,
    bool SupportsInputSource,
    IReadOnlyList<InputSource> InputSources,
    string RawCapabilities,
    string? Diagnostic = null,
    bool InputSourcesAreFallback = false,
    bool InputSourcesAreCorrected = false)
{
    /// <summary>
    /// This defaults to an empty array rather than null, so the settings view can iterate it
    /// without a check. The property is init-only and outside the positional parameters, so it
    /// stays out of the generated constructor and must be set with an object initializer.
    /// </summary>
    public IReadOnlyList<MonitorFeature> AdjustableFeatures { get; init; } = System.Array.Empty<MonitorFeature>();
}
