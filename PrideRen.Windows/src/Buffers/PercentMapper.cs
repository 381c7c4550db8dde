/*
 * Maps a percentage, clamped to 100, linearly into min–max with rounding; an empty or inverted
 * range returns false and zero.
 */
namespace Buffers;

internal static class PercentMapper
{
    public static bool MapPercentToRange(int min, int max, uint percentage, out int rawLevel)
    {
        if (max <= min)
        {
            rawLevel = 0;
            return false;
        }

        var normalized = Math.Clamp(percentage, 0, 100);
        rawLevel = min + (int)Math.Round(normalized / 100.0 * (max - min));
        return true;
    }
}
