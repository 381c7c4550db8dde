/*
 * Builds the flag words passed to the display-configuration apply call. It also rewrites a mode
 * array so one chosen source sits at (0, 0), which PrimaryDisplayService does before it applies
 * the configuration.
 */
using App.Strings;

namespace App.Displays;

internal static class DisplayConfig
{
    /// <summary>
    /// The base 32800 is always set; apply=true adds 640, giving 33440, and apply=false adds 64,
    /// giving 32864.
    /// </summary>
    internal static uint BuildApplyFlags(bool apply)
    {
        return (uint)(32800 | (apply ? 640 : 64));
    }

    /// <summary>
    /// ORs 1024 and 131072 onto BuildApplyFlags when their options are set, e.g. apply=false with
    /// both options gives 32864|1024|131072 = 164960.
    /// </summary>
    internal static uint BuildApplyFlagsWithOptions(bool apply, bool allowChanges, bool refreshRateAware)
    {
        return (uint)((int)BuildApplyFlags(apply) | (allowChanges ? 1024 : 0) | (refreshRateAware ? 131072 : 0));
    }

    internal static uint BuildTopologyFlags(bool apply, bool refreshRateAware)
    {
        return (uint)(40976 | (refreshRateAware ? 131072 : 0) | (apply ? 128 : 64));
    }

    /// <summary>
    /// Moves every source mode by the target's offset so the target lands at the origin. Example:
    /// target at (1920, 0) and another at (0, 0) become (0, 0) and (-1920, 0).
    /// </summary>
    internal static bool TrySetPrimarySource(DISPLAYCONFIG_MODE_INFO[] modes, LUID adapterId, uint sourceId, out string failureReason)
    {
        // Only InfoType 1 entries with the requested Id and an equal adapter LUID qualify, and the
        // first match is used.
        int sourceIndex = Array.FindIndex(modes, mode =>
            mode.InfoType == 1 && mode.Id == sourceId && AdapterMatches(mode.AdapterId, adapterId));
        if (sourceIndex < 0)
        {
            failureReason = StringDecoder.DecodedString159();
            return false;
        }

        // Offsets are copied before the loop because the loop also rewrites the target's own
        // position to zero.
        int offsetX = modes[sourceIndex].SourceMode.Position.X;
        int offsetY = modes[sourceIndex].SourceMode.Position.Y;
        for (int i = 0; i < modes.Length; i++)
        {
            if (modes[i].InfoType == 1)
            {
                modes[i].SourceMode.Position.X -= offsetX;
                modes[i].SourceMode.Position.Y -= offsetY;
            }
        }

        failureReason = string.Empty;
        return true;
    }

    private static bool AdapterMatches(LUID left, LUID right)
    {
        return left.LowPart == right.LowPart && left.HighPart == right.HighPart;
    }
}
