/*
 * Kinds of video connector, with Unknown as the first member and so the default value.
 */
namespace PrideRen.Core.Models;

public enum ConnectorTechnology
{
    Unknown,
    Vga,
    Dvi,
    DisplayPort,
    Hdmi
}
