/*
 * Reports the result of applying a gamma ramp: whether it is active, whether it is inverted, and a
 * label.
 */
namespace DisplayInfo.Query;

internal sealed record GammaApplyResult(
    bool IsActive,
    bool IsInverted,
    string Label
);
