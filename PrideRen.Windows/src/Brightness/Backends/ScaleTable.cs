/*
 * Maps the fixed percentage steps to and from the signed step numbers used by DisplayScaleService,
 * where step zero is the recommended baseline and negative steps lie below it.
 */
namespace Brightness.Backends;

using System;
using System.Linq;
using PrideRen.Core.Models;

/// <summary>
/// 提供 Windows 官方离散显示缩放步进与推荐基线之间的转换。
/// </summary>
internal static class ScaleTable
{
    private static readonly uint[] Steps = [100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500];

    /// <summary>
    /// Returns null unless min ≤ 0 ≤ max and current lies within them; for example min -2, current
    /// 1, max 3 gives current 175, recommended 150 and available 100 through 225.
    /// </summary>
    public static DisplayScaleState? BuildScaleState(
        int absoluteMinimumStep,
        int currentStep,
        int maximumStep)
    {
        if (absoluteMinimumStep > 0 || currentStep < absoluteMinimumStep || currentStep > maximumStep)
        {
            return null;
        }

        int maximumIndex = -absoluteMinimumStep;
        int currentIndex = currentStep - absoluteMinimumStep;
        int supportedMaximumIndex = maximumStep - absoluteMinimumStep;
        if (maximumIndex < 0 || currentIndex < 0 || supportedMaximumIndex < currentIndex || supportedMaximumIndex >= Steps.Length)
        {
            return null;
        }

        return new DisplayScaleState(
            Steps[currentIndex],
            Steps[maximumIndex],
            Steps[..(supportedMaximumIndex + 1)]);
    }

    /// <summary>
    /// Gives the target's distance from the recommended step; for example recommended 150 and
    /// target 200 yield 2, and a percentage outside the table or the available list yields false.
    /// </summary>
    public static bool TryGetScaleOffset(
        DisplayScaleState state,
        uint percentage,
        out int relativeStep)
    {
        int targetIndex = Array.IndexOf(Steps, percentage);
        int baselineIndex = Array.IndexOf(Steps, state.RecommendedPercentage);
        if (targetIndex < 0 || baselineIndex < 0 || !state.AvailablePercentages.Contains(percentage))
        {
            relativeStep = 0;
            return false;
        }

        relativeStep = targetIndex - baselineIndex;
        return true;
    }
}
