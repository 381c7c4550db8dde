using System.Runtime.InteropServices;
using App.Displays;

namespace Brightness.Backends;

/// <summary>
/// Win32 declarations for the display-configuration (CCD) queries and the display mode reads.
/// </summary>
internal static class NativeMethods
{
    internal const uint EnumCurrentSettings = NativeDisplayApi.ENUM_CURRENT_SETTINGS;

    internal static bool EnumDisplaySettingsEx(string? deviceName, uint modeNumber, ref DeviceModeInfo mode, uint flags)
        => NativeDisplayApi.EnumDisplaySettingsEx(deviceName, modeNumber, ref mode, flags);

    /// <summary>GetDisplayConfigBufferSizes: path and mode counts for QueryDisplayConfig.</summary>
    [DllImport("user32.dll", EntryPoint = "GetDisplayConfigBufferSizes")]
    internal static extern int GetMonitorAndModeCounts(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    internal static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] DisplayPath[] paths, ref uint modeCount, [Out] OverlayBlock[] modes, nint currentTopologyId);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref NamedRecord request);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref ExtendedRecord request);
}
