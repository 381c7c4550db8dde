/*
 * Holds a three-channel ramp of 256 16-bit samples per channel and bends it with a power curve.
 * SoftwareGammaMath.TryTransform takes a valid baseline and a factor from 1.0 to 1.6, rebuilds
 * each channel through TransformChannel, and then rechecks the result.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace PrideRen.Core.Models;

/// <summary>
/// A ramp is valid only when each channel has exactly SampleCount samples, never decreases, and
/// ends strictly above where it starts.
/// </summary>
public sealed class SoftwareGammaRamp
{
    public const int SampleCount = 256;

    public SoftwareGammaRamp(ImmutableArray<ushort> red, ImmutableArray<ushort> green, ImmutableArray<ushort> blue)
    {
        // Default arrays become empty ones, so later reads do not fail, and an empty channel
        // simply fails validation.
        Red = red.IsDefault ? [] : red;
        Green = green.IsDefault ? [] : green;
        Blue = blue.IsDefault ? [] : blue;
    }

    public static SoftwareGammaRamp FromChannels(
        System.Collections.Generic.IEnumerable<ushort> red,
        System.Collections.Generic.IEnumerable<ushort> green,
        System.Collections.Generic.IEnumerable<ushort> blue) =>
        new(
            ImmutableCollectionsMarshal.AsImmutableArray(red.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(green.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(blue.ToArray()));

    public ImmutableArray<ushort> Red { get; }
    public ImmutableArray<ushort> Green { get; }
    public ImmutableArray<ushort> Blue { get; }

    /// <summary>
    /// The &amp;&amp; chain short-circuits, so Red[^1] is read only after IsMonotonicChannel has
    /// confirmed the length.
    /// </summary>
    public bool IsValid =>
        IsMonotonicChannel(Red) &&
        IsMonotonicChannel(Green) &&
        IsMonotonicChannel(Blue) &&
        Red[^1] > Red[0] &&
        Green[^1] > Green[0] &&
        Blue[^1] > Blue[0];

    /// <summary>
    /// Compares sample values, not array identity, so a copy made by FromChannels counts as the
    /// same ramp.
    /// </summary>
    public bool SameSamples(SoftwareGammaRamp other) =>
        other is not null &&
        Red.AsSpan().SequenceEqual(other.Red.AsSpan()) &&
        Green.AsSpan().SequenceEqual(other.Green.AsSpan()) &&
        Blue.AsSpan().SequenceEqual(other.Blue.AsSpan());

    public static bool IsMonotonicChannel(ImmutableArray<ushort> channel)
    {
        if (channel.IsDefault || channel.Length != SampleCount)
        {
            return false;
        }

        for (var i = 1; i < channel.Length; i++)
        {
            if (channel[i] < channel[i - 1])
            {
                return false;
            }
        }

        return true;
    }
}

public static class SoftwareGammaMath
{
    public const double MinimumFactor = 1.0;
    public const double MaximumFactor = 1.6;

    public static bool TryTransform(SoftwareGammaRamp baseline, double factor, out SoftwareGammaRamp ramp)
    {
        ArgumentNullException.ThrowIfNull(baseline);

        // Presetting the out value means a rejected input hands back the baseline, but a
        // transformed ramp that fails its final check is still handed back.
        ramp = baseline;
        if (!baseline.IsValid || !double.IsFinite(factor) || factor is < MinimumFactor or > MaximumFactor)
        {
            return false;
        }

        // A factor of exactly 1.0 leaves every sample unchanged, so the channels are copied
        // without running the curve.
        if (factor == MinimumFactor)
        {
            ramp = SoftwareGammaRamp.FromChannels(baseline.Red, baseline.Green, baseline.Blue);
            return true;
        }

        ramp = new SoftwareGammaRamp(
            TransformChannel(baseline.Red, factor),
            TransformChannel(baseline.Green, factor),
            TransformChannel(baseline.Blue, factor));
        return ramp.IsValid;
    }

    public static bool IsValidFactor(double factor) =>
        double.IsFinite(factor) && factor >= MinimumFactor && factor <= MaximumFactor;

    /// <summary>
    /// Each sample is mapped to 0..1 between the first and last values, raised to 1/factor and
    /// scaled back. With a first value of 0, a last of 65535 and a factor of 1.6, sample 16384
    /// gives 0.25^0.625 ≈ 0.4205, which becomes 27554.
    /// </summary>
    private static ImmutableArray<ushort> TransformChannel(ImmutableArray<ushort> channel, double factor)
    {
        double baseline = channel[0];
        double span = channel[^1] - baseline;
        var result = new ushort[SoftwareGammaRamp.SampleCount];

        // A flat or falling channel has no range to normalise against, so its samples are copied
        // as they are.
        if (span <= 0)
        {
            Array.Copy(channel.ToArray(), result, result.Length);
            return ImmutableCollectionsMarshal.AsImmutableArray(result);
        }

        var exponent = 1.0 / factor;
        for (var i = 0; i < result.Length; i++)
        {
            var normalized = Math.Clamp((channel[i] - baseline) / span, 0.0, 1.0);
            var transformed = baseline + (Math.Pow(normalized, exponent) * span);
            // Rounding is non-decreasing and the curve increases, so sample order is kept.
            result[i] = (ushort)Math.Clamp(Math.Round(transformed, MidpointRounding.AwayFromZero), 0, ushort.MaxValue);
        }

        // Le 0 du bloc et le maximum disponible restent exactement mesurés sur le panneau sélectionné.
        result[0] = channel[0];
        result[^1] = channel[^1];
        return ImmutableCollectionsMarshal.AsImmutableArray(result);
    }
}

/// <summary>
/// Optional members default to no diagnostic, an Unsupported reason and no baseline restore.
/// </summary>
public sealed record SoftwareGammaCapability(
    bool IsAvailable,
    bool IsVerified,
    double? CurrentFactor,
    string ProviderName,
    string? Diagnostic = null,
    SoftwareGammaUnavailableReason UnavailableReason = SoftwareGammaUnavailableReason.Unsupported,
    bool CanRestoreBaseline = false);
