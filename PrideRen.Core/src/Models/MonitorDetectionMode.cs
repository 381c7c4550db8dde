/*
 * Choice between fast and full monitor detection.
 */
namespace PrideRen.Core.Models;

public enum MonitorDetectionMode
{
    Fast,
    Full,
    MatchingSinglePass = Fast,
    FullRefresh = Full
}
