/*
 * Names the kinds of monitor and display settings a preset can hold.
 */
namespace PrideRen.Core.Models;

public enum SettingKind
{
    Brightness,
    Input,
    Power,
    Vcp,
    PrimaryDisplay,
    Scale,
    RefreshRate,
    Resolution,
    Hdr,
    Saturation,
}
