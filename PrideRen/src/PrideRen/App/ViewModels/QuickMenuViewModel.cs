namespace PrideRen.App.ViewModels;

/// <summary>A primary display choice, identified by the monitor's id.</summary>
public sealed record PrimaryDisplayChoice(string MonitorId, string Name);

/// <summary>An input source choice, identified by its code.</summary>
public sealed record InputChoice(byte? Code, string Name);

/// <summary>A preset display scale.</summary>
public sealed record PresetScaleChoice(uint? Percentage, string Name);

/// <summary>A preset refresh rate.</summary>
public sealed record PresetRefreshRateChoice(double? Hertz, string Name);

/// <summary>A preset display resolution.</summary>
public sealed record PresetResolutionChoice(int? Width, int? Height, string Name);
