/*
 * Gives each kind of preset step an explicit number from 25 to 800, topology enabling lowest and
 * topology disabling highest, with gaps leaving room to insert new values between existing ones.
 */
namespace PrideRen.Core.Models;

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
    PrimaryDisplay = 600,
    MonitorPowerOff = 700,
    WindowsTopologyDisable = 800,
}
