namespace PrideRen.App.ViewModels;

/// <summary>
/// Kinds of setting a preset can hold; ReadOnly marks values that are shown but not applied.
/// </summary>
public enum PresetSettingKind
{
    Input = 0,
    Brightness = 1,
    MonitorContinuous = 2,
    Scale = 3,
    Resolution = 4,
    Refresh = 5,
    PrimaryDisplay = 6,
    Hdr = 7,
    Saturation = 8,
    MonitorPower = 9,
    WindowsTopology = 10,
    ReadOnly = 11,
    SoftwareGamma = 12,
    // Other names of MonitorContinuous: the editor's add-setting list calls a monitor feature
    // DdcFeature, and the numeric editor calls its VCP rows Volume.
    DdcFeature = MonitorContinuous,
    Volume = MonitorContinuous,
}
