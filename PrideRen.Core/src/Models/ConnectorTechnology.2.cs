/*
 * Names the display connector types, with Unknown as the first member.
 */
namespace PrideRen.Core.Models;

public enum ConnectorTechnology
{
    Unknown,
    Vga,
    Dvi,
    DisplayPort,
    Hdmi,
}
