using App.Displays;
using PrideRen.Core.Models;

namespace Brightness.Backends;

/// <summary>
/// Reads a display's current mode only when it is a real one, so a layout is never written back
/// from an empty or placeholder mode.
/// </summary>
internal static class DisplaySettingsSafety
{
    /// <summary>The current mode, when it has a positive size and a rate above 1 Hz.</summary>
    internal static bool TryGetSafeCurrentMode(string deviceName, out DeviceModeInfo mode)
        => DisplayModeQuery.TryGetCurrentMode(deviceName, out mode)
            && mode.PelsWidth > 0
            && mode.PelsHeight > 0
            && mode.DisplayFrequency > 1;

    internal static DisplayBounds? TryGetSafeDisplayBounds(string deviceName)
        => TryGetSafeCurrentMode(deviceName, out var mode) ? DisplayModeQuery.ToDisplayBounds(mode) : null;
}
