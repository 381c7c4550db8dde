/*
 * Each DisplayConfig overload differs only in the request struct passed by reference. The header
 * inside that struct tells user32 which request is meant. The return value is a Win32 error code,
 * zero on success.
 */
using System.Runtime.InteropServices;
using App.Displays;

namespace DisplayInfo.Query;

/// <summary>
/// Win32 declarations for the per-display device-info requests (scale, advanced colour, HDR).
/// </summary>
internal static class DisplayNative
{
    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DpiScaleGetRequest request);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2 request);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO request);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigSetDeviceInfo(ref DpiScaleSetRequest request);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigSetDeviceInfo(ref DISPLAYCONFIG_SET_HDR_STATE request);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigSetDeviceInfo(ref DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE request);

    /// <summary>
    /// This overload passes a filled mode by reference; the one below takes a pointer, so zero can
    /// be passed for no mode.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
    internal static extern int ChangeDisplaySettingsEx(string? deviceName, ref DeviceModeInfo mode, nint window, uint flags, nint parameter);

    /// <summary>With no mode and no device, applies the changes recorded with CDS_NORESET.</summary>
    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
    internal static extern int ChangeDisplaySettingsEx(string? deviceName, nint mode, nint window, uint flags, nint parameter);
}
