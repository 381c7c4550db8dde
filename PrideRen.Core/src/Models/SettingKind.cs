/*
 * Kinds of monitor setting the tool handles, from brightness to software gamma.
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
    SoftwareGamma
}
