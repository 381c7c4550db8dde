/*
 * Tests the pure table logic behind display settings: scale steps around a recommended scale,
 * deduplicating and ordering display modes, bounds taken from a mode's position and size, decoding
 * HDR flags, and mapping percentages onto a driver range.
 */
using App.Displays;
using Brightness.Backends;
using Buffers;
using PrideRen.Core.Models;
using PrideRen.Windows.Monitors;

namespace PrideRen.Tests.Windows;

public class DisplayTablesTests
{
    [Fact]
    public void ScaleStepsAreRelativeToTheRecommendedScale()
    {
        // Steps run from -2 to 3 around the recommended 150, 25 apart, which gives 100 to 225. The
        // current step, 0, is 150.
        var state = ScaleTable.BuildScaleState(-2, 0, 3)!;

        Assert.Equal((150u, 150u), (state.CurrentPercentage, state.RecommendedPercentage));
        Assert.Equal([100u, 125u, 150u, 175u, 200u, 225u], state.AvailablePercentages);
        Assert.True(ScaleTable.TryGetScaleOffset(state, 125, out var step));
        Assert.Equal(-1, step);
        // 250 would be step 4, past the maximum of 3.
        Assert.False(ScaleTable.TryGetScaleOffset(state, 250, out _));
    }

    /// <summary>
    /// Each case gives null: a minimum above zero, a current value below the minimum, and a range
    /// reaching 12 steps.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 2)]
    [InlineData(-1, -2, 2)]
    [InlineData(0, 0, 12)]
    public void ImpossibleScaleRangesGiveNoState(int minimum, int current, int maximum)
        => Assert.Null(ScaleTable.BuildScaleState(minimum, current, maximum));

    [Fact]
    public void ModesAreDeduplicatedByRoundedRateAndOrderedByAreaWidthRate()
    {
        var current = new ScreenDisplayMode(new ScreenResolution(1920, 1080), 60);
        // 59.94 and 60 at 1920x1080 round to the same rate, and the listed 59.94 is the one kept.
        // Modes are ordered by larger area first, then wider, then higher rate.
        var state = DisplayModeQuery.BuildModeState(current,
        [
            new(new ScreenResolution(1920, 1080), 59.94),
            new(new ScreenResolution(1080, 1920), 60),
            new(new ScreenResolution(2560, 1440), 60),
            new(new ScreenResolution(1920, 1080), 144),
        ]);

        Assert.Equal(
            ["2560x1440@60", "1920x1080@144", "1920x1080@59.94", "1080x1920@60"],
            state.AvailableModes.Select(mode => $"{mode.Resolution.Width}x{mode.Resolution.Height}@{mode.RefreshRateHertz}"));
        // The rates offered are those of the current resolution, 1920x1080.
        Assert.Equal([144d, 59.94], DisplayModeQuery.BuildRefreshRateState(state).AvailableHertz);
        Assert.Equal(3, DisplayModeQuery.BuildResolutionState(state).AvailableResolutions.Count);
    }

    [Fact]
    public void BoundsComeFromPositionAndSize()
    {
        var mode = new DeviceModeInfo { PositionX = -1920, PositionY = 0, PelsWidth = 1920, PelsHeight = 1080 };

        // Right and bottom are position plus size: -1920 + 1920 = 0. A zero width gives no bounds.
        Assert.Equal(new DisplayBounds(-1920, 0, 0, 1080), DisplayModeQuery.ToDisplayBounds(mode));
        Assert.Null(DisplayModeQuery.ToDisplayBounds(mode with { PelsWidth = 0 }));
    }

    [Theory]
    [InlineData(48u, true, true, false)]
    [InlineData(8u, false, false, true)]
    public void HdrStateIsDecodedFromTheAdvancedColourFlags(uint flags, bool supported, bool enabled, bool forceDisabled)
        => Assert.Equal(new HdrState(supported, enabled, forceDisabled), HdrService.DecodeHdrState(flags));

    /// <summary>
    /// Worked: 0 + 63 × 50% = 31.5, which gives 32. -10 + 20 × 75% = 5. 150% is capped at the
    /// maximum, 100.
    /// </summary>
    [Theory]
    [InlineData(0, 63, 50u, 32)]
    [InlineData(-10, 10, 75u, 5)]
    [InlineData(0, 100, 150u, 100)]
    public void SaturationPercentMapsOntoTheDriverRange(int minimum, int maximum, uint percent, int expected)
    {
        Assert.True(PercentMapper.MapPercentToRange(minimum, maximum, percent, out var raw));
        Assert.Equal(expected, raw);
    }

    [Fact]
    public void EmptyDriverRangeCannotBeMapped() => Assert.False(PercentMapper.MapPercentToRange(5, 5, 50, out _));
}
