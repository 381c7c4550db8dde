/*
 * How a monitor's brightness is driven: through DDC/CI, through Windows, or not at all.
 */
namespace PrideRen.Core.Models;

public enum MonitorBrightnessBackend
{
    DdcCi,
    Windows,
    Unsupported
}
