using System;
using System.Collections.Immutable;

namespace PrideRen.Core.Services;

/// <summary>
/// Sunrise and sunset times.
/// </summary>
public sealed record SolarTimes(TimeOnly? Sunrise, TimeOnly? Sunset);

/// <summary>A named city with its coordinates.</summary>
public sealed record SolarCityPreset(string Name, double Latitude, double Longitude);
