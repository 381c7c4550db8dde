using System;

namespace PrideRen.Core.Models;

/// <summary>One VESA MCCS feature reported by the monitor.</summary>
public sealed record MonitorFeature(
    byte Code,
    string Name,
    FeatureKind Kind,
    uint CurrentValue,
    uint MaximumValue)
{
    /// <summary>
    /// Position inside the monitor's advertised range as a percentage. Only meaningful for
    /// <see cref="FeatureKind.Continuous"/> features — set/read-only features return null
    /// because the value is one of an enumerated list, not a percentage of a range.
    /// </summary>
    public uint? Percentage =>
        Kind == FeatureKind.Continuous && MaximumValue > 0
            ? (uint)Math.Clamp(Math.Round(CurrentValue * 100.0 / MaximumValue), 0, 100)
            : null;
}
