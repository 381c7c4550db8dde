/*
 * Computes daily sunrise and sunset for a civil date and coordinates, and turns them into a night
 * window of HH:mm strings. ResolveNightWindow validates the coordinates, calls Calculate, then
 * shifts each event by a clamped offset that wraps at midnight. Calculate reads the zone's UTC
 * offset once and runs the same solar-position routine twice, once per event, rounding the
 * fractional minutes into TimeOnly values. Nothing here holds mutable state, and BuiltInCities is
 * a fixed preset list that none of these methods read.
 */
using System;
using System.Collections.Generic;

namespace PrideRen.Core.Services;

public static class SolarTimeCalculator
{
    /// <summary>
    /// Each entry passes a Loc value, then latitude and longitude in degrees, with south and west
    /// negative, as the Sydney and New York rows show.
    /// </summary>
    public static IReadOnlyList<SolarCityPreset> BuiltInCities { get; } =
    [
        new(Loc.SolarCityParis, 48.8566, 2.3522),
        new(Loc.SolarCityLyon, 45.764, 4.8357),
        new(Loc.SolarCityMarseille, 43.2965, 5.3698),
        new(Loc.SolarCityBrussels, 50.8503, 4.3517),
        new(Loc.SolarCityGeneva, 46.2044, 6.1432),
        new(Loc.SolarCityLondon, 51.5074, -0.1278),
        new(Loc.SolarCityBerlin, 52.52, 13.405),
        new(Loc.SolarCityMunich, 48.1351, 11.582),
        new(Loc.SolarCityAmsterdam, 52.3676, 4.9041),
        new(Loc.SolarCityMadrid, 40.4168, -3.7038),
        new(Loc.SolarCityBarcelona, 41.3874, 2.1686),
        new(Loc.SolarCityRome, 41.9028, 12.4964),
        new(Loc.SolarCityMilan, 45.4642, 9.19),
        new(Loc.SolarCityNewYork, 40.7128, -74.006),
        new(Loc.SolarCityLosAngeles, 34.0522, -118.2437),
        new(Loc.SolarCityMontreal, 45.5017, -73.5673),
        new(Loc.SolarCityTokyo, 35.6762, 139.6503),
        new(Loc.SolarCitySydney, -33.8688, 151.2093)
    ];

    /// <summary>
    /// True when the coordinates are present, finite, and inside the valid
    /// range.
    /// </summary>
    public static bool AreValidCoordinates(double? latitude, double? longitude) =>
        latitude is { } lat
        && longitude is { } lon
        && double.IsFinite(lat) && double.IsFinite(lon)
        && lat is >= -89.9 and <= 89.9
        && lon is >= -180 and <= 180;

    /// <summary>
    /// Daily sunrise/sunset for a civil date at the given coordinates,
    /// following the NOAA general equations. Result is in local
    /// wall-clock time including DST; either side stays null when the sun
    /// never rises or sets on that date (polar day/night).
    /// </summary>
    public static SolarTimes Calculate(
        DateOnly date, double latitude, double longitude, TimeZoneInfo timeZone)
    {
        // Calculate is public and can be called directly, so it validates again; invalid input
        // returns both sides null, the same shape as polar day or night.
        if (!AreValidCoordinates(latitude, longitude))
            return new SolarTimes(null, null);

        // The offset is sampled at 12:00 local time, so on a DST change day the noon offset
        // applies to both events; with Unspecified kind, GetUtcOffset reads the time as local to
        // timeZone.
        var noon = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0, DateTimeKind.Unspecified);
        var timeZoneOffsetHours = timeZone.GetUtcOffset(noon).TotalHours;

        // Both events share the same offset, so they sit symmetrically around solar noon, four
        // minutes per degree of hour angle.
        var sunrise = CalculateEventLocalMinutes(date, latitude, longitude, timeZoneOffsetHours, isSunrise: true);
        var sunset = CalculateEventLocalMinutes(date, latitude, longitude, timeZoneOffsetHours, isSunrise: false);

        return new SolarTimes(sunrise is { } rise ? ToTimeOnly(rise) : null,
                              sunset is { } set ? ToTimeOnly(set) : null);
    }

    /// <summary>
    /// Resolves the tonight sunset→sunrise window, both offsets clamped to
    /// ±180 min. Null when an event is undefined (polar day/night) or
    /// coordinates are invalid. Returned as HH:mm.
    /// </summary>
    public static (string Sunset, string Sunrise)? ResolveNightWindow(
        DateOnly date, double? latitude, double? longitude, TimeZoneInfo timeZone,
        int sunsetOffsetMinutes = 0, int sunriseOffsetMinutes = 0)
    {
        if (!AreValidCoordinates(latitude, longitude))
            return null;

        // The validation above guarantees both nullables have values, which makes the
        // null-forgiving .Value reads sound.
        var times = Calculate(date, latitude!.Value, longitude!.Value, timeZone);
        if (times.Sunset is not { } sunset || times.Sunrise is not { } sunrise)
            return null;

        // Offsets are clamped before shifting: a 21:30 sunset with +200 is treated as +180 and
        // wraps to 00:30.
        var dim = Offset(sunset, Math.Clamp(sunsetOffsetMinutes, -180, 180));
        var bright = Offset(sunrise, Math.Clamp(sunriseOffsetMinutes, -180, 180));

        return (dim.ToString("HH:mm"), bright.ToString("HH:mm"));
    }

    private static TimeOnly Offset(TimeOnly time, int minutes)
    {
        // Adding 1440 before the second modulo handles negative totals: 01:00 minus 180 gives
        // -120, then 1320, which is 22:00.
        var total = ((time.Hour * 60 + time.Minute + minutes) % 1440 + 1440) % 1440;
        return new TimeOnly(total / 60, total % 60);
    }

    private static TimeOnly ToTimeOnly(double timeOfDayMinutes)
    {
        // Rounds to the nearest whole minute with halves away from zero; 1439.5 becomes 1440,
        // which the modulo maps to 00:00, and -30.2 becomes -30, corrected below to 1410, or
        // 23:30.
        var total = (int)Math.Round(timeOfDayMinutes, MidpointRounding.AwayFromZero) % 1440;
        if (total < 0)
            total += 1440;
        return new TimeOnly(total / 60, total % 60);
    }

    // NOAA solar position equations with the standard 90.833° solar zenith
    // (visible horizon including atmospheric refraction). The result is in
    // minutes after local midnight.
    private static double? CalculateEventLocalMinutes(
        DateOnly date, double latitude, double longitude,
        double timeZoneOffsetHours, bool isSunrise)
    {
        // Centuries since JD 2451545.0; subtracting longitude/360 days moves the midnight-UT
        // instant to about local mean midnight, e.g. longitude -74.006 adds about 0.2056 day.
        var julianCenturies = (GetJulianDay(date) - longitude / 360.0 - 2451545.0) / 36525.0;

        // Only the mean longitude is normalized to [0, 360); the mean anomaly is used solely
        // through sines, so its range doesn't matter.
        var meanLongitudeSun = NormalizeAngle(280.46646 + julianCenturies * (36000.76983 + julianCenturies * 0.0003032));
        var meanAnomalySun = 357.52911 + julianCenturies * (35999.05029 - 0.0001537 * julianCenturies);

        var eccentricityEarthOrbit = 0.016708634 - julianCenturies * (0.000042037 + 0.0000001267 * julianCenturies);

        var sinMeanAnomalySun = Math.Sin(DegreesToRadians(meanAnomalySun));
        var sinDoubleMeanAnomalySun = Math.Sin(DegreesToRadians(2 * meanAnomalySun));
        var sinTripleMeanAnomalySun = Math.Sin(DegreesToRadians(3 * meanAnomalySun));

        // Equation of center in degrees, from sine terms of one, two and three times the mean
        // anomaly.
        var sunEqOfCenter = sinMeanAnomalySun * (1.914602 - julianCenturies * (0.004817 + 0.000014 * julianCenturies)) +
                            sinDoubleMeanAnomalySun * (0.019993 - 0.000101 * julianCenturies) + sinTripleMeanAnomalySun * 0.000289;

        var sunTrueLongitude = meanLongitudeSun + sunEqOfCenter;
        var sunApparentLongitude = sunTrueLongitude - 0.00569 - 0.00478 *
            Math.Sin(DegreesToRadians(125.04 - 1934.136 * julianCenturies));

        // Obliquity in degrees: 23°26′21.448″ minus a polynomial in arcseconds, converted through
        // the two divisions by 60, plus a cosine correction.
        var obliquityCorrection = 23 + (26 + (21.448 - julianCenturies * (46.815 + julianCenturies * (0.00059 - julianCenturies * 0.001813))) / 60) / 60 +
                                  0.00256 * Math.Cos(DegreesToRadians(125.04 - 1934.136 * julianCenturies));

        var sinSunDeclinationCoefficient = Math.Sin(DegreesToRadians(obliquityCorrection)) *
                                           Math.Sin(DegreesToRadians(sunApparentLongitude));
        var sunDeclination = Math.Asin(sinSunDeclinationCoefficient);

        // Squared tangent of half the obliquity, a factor the equation of time uses repeatedly.
        var tanHalfObliquitySquared = Math.Tan(DegreesToRadians(obliquityCorrection / 2));
        tanHalfObliquitySquared *= tanHalfObliquitySquared;

        var meanLongitudeRadians = DegreesToRadians(meanLongitudeSun);

        // Equation of time in minutes; the sum is in radians, converted to degrees and multiplied
        // by 4 minutes per degree.
        var equationOfTime =
            4 * RadiansToDegrees(tanHalfObliquitySquared * Math.Sin(2 * meanLongitudeRadians) -
                                 2 * eccentricityEarthOrbit * sinMeanAnomalySun +
                                 4 * eccentricityEarthOrbit * tanHalfObliquitySquared * sinMeanAnomalySun * Math.Cos(2 * meanLongitudeRadians) -
                                 0.5 * tanHalfObliquitySquared * tanHalfObliquitySquared * Math.Sin(4 * meanLongitudeRadians) -
                                 1.25 * eccentricityEarthOrbit * eccentricityEarthOrbit * sinDoubleMeanAnomalySun);

        const double SunZenith = 90.833;
        var latitudeRadians = DegreesToRadians(latitude);

        // Cosine of the hour angle at sunrise/sunset for the given declination
        var cosHourAngleOnSurface = Math.Cos(DegreesToRadians(SunZenith)) / (Math.Cos(latitudeRadians) * Math.Cos(sunDeclination)) -
                                    Math.Tan(latitudeRadians) * Math.Tan(sunDeclination);

        // Outside [-1, 1] the sun stays above or below the horizon all day, and Math.Acos would
        // return NaN, so the event is reported as null.
        if (cosHourAngleOnSurface < -1.0 || cosHourAngleOnSurface > 1.0)
        {
            // No sunrise or sunset on given date
            return null;
        }

        var hourAngleOnSurfaceDegrees = RadiansToDegrees(Math.Acos(cosHourAngleOnSurface));

        // Solar noon in local minutes: at longitude 0, equation of time 0 and offset +1 hour, this
        // gives 720 + 60 = 780, or 13:00.
        var solarNoonLocalMinutes = 720 - 4 * longitude - equationOfTime + timeZoneOffsetHours * 60;

        // An hour angle of 90° puts each event 360 minutes before or after solar noon.
        return isSunrise
                   ? solarNoonLocalMinutes - hourAngleOnSurfaceDegrees * 4
                   : solarNoonLocalMinutes + hourAngleOnSurfaceDegrees * 4;
    }

    private static double GetJulianDay(DateOnly date)
    {
        var year = date.Year;
        var month = date.Month;
        // January and February count as months 13 and 14 of the previous year, so the leap day
        // falls at the end of that counting year.
        if (month <= 2)
        {
            year -= 1;
            month += 12;
        }

        var century = year / 100;
        var gregorianCorrection = 2 - century + century / 4;

        // Result ends in .5, midnight UT. Example: 2000-01-01 becomes year 1999, month 13, correction
        // -13, giving 2452653 + 428 + 1 - 13 - 1524.5 = 2451544.5.
        return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + date.Day + gregorianCorrection - 1524.5;
    }

    private static double NormalizeAngle(double angle)
    {
        // C# % keeps the sign of the dividend, so -30 stays -30 and the step below turns it into
        // 330.
        angle %= 360.0;
        if (angle < 0.0)
            angle += 360.0;
        return angle;
    }

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    private static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;
}
