/*
 * Reasons a setting is or is not eligible for a state layer.
 */
namespace PrideRen.Core.Models;

public enum StateLayerEligibility
{
    Eligible,
    ApplyOnce,
    NonLayerEligible,
    VcpDiscrete,
    LegacyVcp,
    VcpBrightnessAlias,
    ResolutionIssue
}
