/*
 * Names the brightness backends: DDC/CI, Windows, or unsupported for that monitor.
 */
namespace PrideRen.Core.Models;

public enum MonitorBrightnessBackend
{
    DdcCi,
    Windows,
    Unsupported,
}
