/*
 * Layer priority levels; the two Chill members are declared after Highest.
 */
namespace PrideRen.Core.Models;

public enum StateLayerPriority
{
    Low,
    Normal,
    High,
    Highest,
    Chill,
    ChillTransition
}
