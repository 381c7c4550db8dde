using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Each choice pairs an optional value with its label, and null is itself selectable.
/// </summary>
public sealed record PrimaryDisplayChoice(string? MonitorId, string Name);
public sealed record InputChoice(byte? Code, string Name);
public sealed record PresetScaleChoice(uint? Percentage, string Name);
public sealed record PresetRefreshRateChoice(double? Hertz, string Name);
public sealed record PresetResolutionChoice(int? Width, int? Height, string Name)
{
    /// <summary>Null for the entry that leaves the resolution as it is.</summary>
    public ScreenResolution? Resolution => Width is { } width && Height is { } height ? new(width, height) : null;
}

/// <summary>
/// Keys of the keep-awake choices in the settings. Only the settings' on/off flag and end time are
/// saved; the key is worked out again from them on load.
/// </summary>
public static class PreventSleepMode
{
    public const string Off = "off";
    public const string Indefinite = "indefinite";
    public const string ThirtyMinutes = "30m";
    public const string OneHour = "1h";
    public const string TwoHours = "2h";
    public const string UntilLocalTime = "until";
    public const string CustomDuration = "custom";
}
