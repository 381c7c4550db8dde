/*
 * Tests SolarTimeCalculator. Calculate gives the local sunrise and sunset for a date, a position
 * and a time zone, and ResolveNightWindow turns them into clamped, offset HH:mm strings. Both give
 * nothing when the sun neither rises nor sets, or when the coordinates are unusable.
 */
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class SolarTimeTests
{
    /// <summary>
    /// A custom zone with a fixed two-hour offset and no adjustment rules, so results don't depend
    /// on the machine's time zone data.
    /// </summary>
    private static readonly TimeZoneInfo CentralEuropeanSummer =
        TimeZoneInfo.CreateCustomTimeZone("test+2", TimeSpan.FromHours(2), "test+2", "test+2");

    private static readonly DateOnly Midsummer = new(2024, 6, 21);

    [Fact]
    public void Calculate_gives_the_local_sunrise_and_sunset_of_Paris_at_midsummer()
    {
        var times = SolarTimeCalculator.Calculate(Midsummer, 48.8566, 2.3522, CentralEuropeanSummer);

        // Published almanac values for that day: sunrise 05:47, sunset 21:58.
        Assert.InRange(times.Sunrise!.Value, new TimeOnly(5, 44), new TimeOnly(5, 50));
        Assert.InRange(times.Sunset!.Value, new TimeOnly(21, 55), new TimeOnly(22, 1));
    }

    [Fact]
    public void ResolveNightWindow_clamps_offsets_to_three_hours_and_wraps_past_midnight()
    {
        var times = SolarTimeCalculator.Calculate(Midsummer, 48.8566, 2.3522, CentralEuropeanSummer);

        // The 500-minute offset is clamped to 180, so a sunset near 21:58 moves to about 00:58 the
        // next day. The -30 sunrise offset is within the limit and is kept.
        var window = SolarTimeCalculator.ResolveNightWindow(
            Midsummer, 48.8566, 2.3522, CentralEuropeanSummer, sunsetOffsetMinutes: 500, sunriseOffsetMinutes: -30);

        Assert.Equal(times.Sunset!.Value.AddMinutes(180).ToString("HH:mm"), window!.Value.Sunset);
        Assert.StartsWith("00:", window.Value.Sunset);
        Assert.Equal(times.Sunrise!.Value.AddMinutes(-30).ToString("HH:mm"), window.Value.Sunrise);
    }

    [Theory]
    [InlineData(6, 21)] // midnight sun
    [InlineData(12, 21)] // polar night
    public void Polar_day_and_night_have_no_events_and_no_night_window(int month, int day)
    {
        // At about 69.6 degrees north, the sun stays up through the whole June date and below the
        // horizon through the whole December one.
        var date = new DateOnly(2024, month, day);

        var times = SolarTimeCalculator.Calculate(date, 69.6492, 18.9553, TimeZoneInfo.Utc);

        Assert.Null(times.Sunrise);
        Assert.Null(times.Sunset);
        Assert.Null(SolarTimeCalculator.ResolveNightWindow(date, 69.6492, 18.9553, TimeZoneInfo.Utc));
    }

    [Theory]
    [InlineData(90.0, 0.0)]
    [InlineData(double.NaN, 0.0)]
    [InlineData(null, 2.0)]
    public void Invalid_coordinates_give_no_times(double? latitude, double? longitude)
    {
        // Latitude 90, NaN and a missing latitude are all expected to yield no window. Calculate
        // is only called when both values are present.
        Assert.Null(SolarTimeCalculator.ResolveNightWindow(Midsummer, latitude, longitude, TimeZoneInfo.Utc));
        if (latitude is { } lat && longitude is { } lon)
            Assert.Equal(new SolarTimes(null, null), SolarTimeCalculator.Calculate(Midsummer, lat, lon, TimeZoneInfo.Utc));
    }
}
