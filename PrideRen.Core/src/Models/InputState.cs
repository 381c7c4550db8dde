/*
 * Immutable records describing monitor input selection, display scaling, refresh rates and
 * resolutions; InputState pairs an optional input code with where it came from and when.
 */
namespace PrideRen.Core.Models;

public sealed record InputSource(byte Code, string Name, bool IsUserDefined = false);

public sealed record InputState(byte? Value, InputStateSource Source, DateTimeOffset Timestamp)
{
    /// <summary>
    /// Placeholder for no known input: null value, Unknown source and the earliest possible
    /// timestamp.
    /// </summary>
    public static readonly InputState None = new(null, InputStateSource.Unknown, DateTimeOffset.MinValue);

    /// <summary>
    /// True only for a DDC read or a write confirmation; every other source counts as unconfirmed.
    /// </summary>
    public bool IsConfirmed => Source is InputStateSource.ConfirmedDdcRead or InputStateSource.ConfirmedWrite;
}

public sealed record DisplayScaleState(
    uint CurrentPercentage,
    uint RecommendedPercentage,
    IReadOnlyList<uint> AvailablePercentages);

public sealed record RefreshRateState(
    double CurrentHertz,
    IReadOnlyList<double> AvailableHertz);

public sealed record ScreenResolution(int Width, int Height);

public sealed record ScreenDisplayMode(
    ScreenResolution Resolution,
    double RefreshRateHertz);
