/*
 * Defines the overall outcome of applying a preset, which can be success, partial success or
 * failure, together with the order of its steps. The order numbers rise from topology enable at 25
 * to topology disable at 800, so ordering by value puts enabling and power-on first and power-off
 * and disabling last.
 */
namespace PrideRen.Core.Models;

public enum PresetApplicationStatus
{
    Success,
    PartialSuccess,
    Failed
}

public enum PresetApplyOrder
{
    WindowsTopologyEnable = 25,
    MonitorPowerOn = 50,
    Input = 100,
    Brightness = 200,
    VcpContinuous = 210,
    VcpDiscrete = 220,
    LegacyVcp = 230,
    Scale = 300,
    Resolution = 400,
    Refresh = 500,
    Hdr = 510,
    Saturation = 520,
    SoftwareGamma = 530,
    PrimaryDisplay = 600,
    MonitorPowerOff = 700,
    WindowsTopologyDisable = 800
}
