/*
 * Carries the effective resolution, if known, and whether the resolution changed.
 */
namespace PrideRen.Core.Models;

public sealed record StateLayerWriteContext(
    ScreenResolution? EffectiveResolution = null,
    bool ResolutionChanged = false);
