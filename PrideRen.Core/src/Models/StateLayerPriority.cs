/*
 * Layer priority levels, lowest first: a layer controls a key over every layer declared before
 * it. The two Chill members are declared after Highest and rank alike, so a newer chill layer takes
 * over from the one it replaces; idle dimming ranks above all.
 */
namespace PrideRen.Core.Models;

public enum StateLayerPriority
{
    Low,
    SystemBaseline,
    Normal,
    GlobalSchedule,
    Application,
    High,
    Highest,
    Chill,
    ChillTransition,
    Idle,
    ChillPrimary = Chill,
    ChillSecondary = ChillTransition,
}
