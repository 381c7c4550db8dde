/*
 * Chooses between fast and full monitor detection when monitors are scanned.
 */
namespace PrideRen.Core.Models;

public enum MonitorDetectionMode
{
    Fast,
    Full,
}
