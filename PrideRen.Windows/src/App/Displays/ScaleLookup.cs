/*
 * Translates between relative scale steps and percentages using a fixed table of twelve
 * percentages from 100 to 500. ComputeScaleState turns a minimum, current and maximum step triple
 * into a DisplayScaleState. TryFindStepOffset turns a requested percentage back into a step offset
 * counted from that state's RecommendedPercentage.
 */
using System.Linq;
using PrideRen.Core.Models;

namespace App.Displays;

internal static class ScaleLookup
{
    private static readonly uint[] ScaleSteps =
    [
        100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500
    ];

    /// <summary>
    /// Returns null when the minimum is positive or the current step lies outside the
    /// minimum–maximum range. Each table index is the step's distance above the minimum. For
    /// example, min -2, current 0 and max 3 give indices 2, 2 and 5, which are 150, 150 and the
    /// list 100 to 225.
    /// </summary>
    public static DisplayScaleState? ComputeScaleState(int minimumRelativeStep, int currentRelativeStep, int maximumRelativeStep)
    {
        if (minimumRelativeStep > 0 ||
            currentRelativeStep < minimumRelativeStep ||
            currentRelativeStep > maximumRelativeStep)
        {
            return null;
        }

        var minimumIndex = -minimumRelativeStep;
        var currentIndex = currentRelativeStep - minimumRelativeStep;
        var maximumIndex = maximumRelativeStep - minimumRelativeStep;
        // The length check keeps the slice inside the table, so a span of 12 or more steps is
        // rejected.
        if (minimumIndex < 0 ||
            currentIndex < 0 ||
            maximumIndex < currentIndex ||
            maximumIndex >= ScaleSteps.Length)
        {
            return null;
        }

        return new DisplayScaleState(
            ScaleSteps[currentIndex],
            ScaleSteps[minimumIndex],
            ScaleSteps[..(maximumIndex + 1)]);
    }

    public static bool TryFindStepOffset(DisplayScaleState scaleState, uint percentage, out int relativeStep)
    {
        var targetIndex = Array.IndexOf(ScaleSteps, percentage);
        var currentIndex = Array.IndexOf(ScaleSteps, scaleState.RecommendedPercentage);
        if (targetIndex < 0 ||
            currentIndex < 0 ||
            !scaleState.AvailablePercentages.Contains(percentage))
        {
            relativeStep = 0;
            return false;
        }

        relativeStep = targetIndex - currentIndex;
        return true;
    }
}
