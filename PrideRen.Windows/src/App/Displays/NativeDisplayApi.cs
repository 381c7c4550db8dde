using System.Runtime.InteropServices;

namespace App.Displays;

/// <summary>
/// Win32 declarations for the monitor layer: dxva2 (physical monitors, DDC/CI capabilities and
/// VCP features), user32 (monitor enumeration, display modes, broadcast) and kernel32.
/// </summary>
internal static class NativeDisplayApi
{
    /// <summary>HWND_BROADCAST.</summary>
    internal static readonly nint HWND_BROADCAST = 0xFFFF;

    internal const uint ENUM_CURRENT_SETTINGS = unchecked((uint)-1);
    internal const int DM_PELSWIDTH = 0x00080000;
    internal const int DM_PELSHEIGHT = 0x00100000;
    internal const int DM_DISPLAYFREQUENCY = 0x00400000;
    internal const uint CDS_UPDATEREGISTRY = 0x00000001;
    internal const int DISP_CHANGE_SUCCESSFUL = 0;

    internal delegate bool MonitorEnumProc(nint monitor, nint hdc, ref IntQuad rect, nint data);

    /// <summary>timeSetEvent event types.</summary>
    internal enum TimerFlags : uint
    {
        OneShot = 0x0000,
        Periodic = 0x0001,
    }

    /// <summary>GetNumberOfPhysicalMonitorsFromHMONITOR.</summary>
    [DllImport("dxva2.dll", EntryPoint = "GetNumberOfPhysicalMonitorsFromHMONITOR", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint monitor, out uint count);

    /// <summary>GetPhysicalMonitorsFromHMONITOR.</summary>
    [DllImport("dxva2.dll", EntryPoint = "GetPhysicalMonitorsFromHMONITOR", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetPhysicalMonitorsFromHMONITOR(nint monitor, uint count, [Out] PHYSICAL_MONITOR[] physicalMonitors);

    /// <summary>DestroyPhysicalMonitors.</summary>
    [DllImport("dxva2.dll", EntryPoint = "DestroyPhysicalMonitors", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] physicalMonitors);

    /// <summary>GetCapabilitiesStringLength.</summary>
    [DllImport("dxva2.dll", EntryPoint = "GetCapabilitiesStringLength", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCapabilitiesStringLength(nint physicalMonitor, out uint length);

    /// <summary>CapabilitiesRequestAndCapabilitiesReply: fills an ASCII capabilities string.</summary>
    [DllImport("dxva2.dll", EntryPoint = "CapabilitiesRequestAndCapabilitiesReply", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CapabilitiesRequestAndCapabilitiesReply(nint physicalMonitor, [Out] byte[] capabilities, uint length);

    /// <summary>GetVCPFeatureAndVCPFeatureReply: code type, current and maximum value.</summary>
    [DllImport("dxva2.dll", EntryPoint = "GetVCPFeatureAndVCPFeatureReply", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVCPFeatureAndVCPFeatureReply(nint physicalMonitor, byte code, out uint codeType, out uint currentValue, out uint maximumValue);

    /// <summary>SetVCPFeature.</summary>
    [DllImport("dxva2.dll", EntryPoint = "SetVCPFeature", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetVCPFeature(nint physicalMonitor, byte code, uint value);

    /// <summary>GetMonitorInfoW with a MONITORINFOEXW.</summary>
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    /// <summary>EnumDisplayMonitors.</summary>
    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    /// <summary>SetThreadExecutionState; returns the previous state, or 0 on failure.</summary>
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    internal static extern uint SetThreadExecutionState(uint state);

    /// <summary>SendMessageTimeoutW.</summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint SendMessageTimeout(nint window, uint message, nuint wParam, nint lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplaySettingsEx(string? deviceName, uint modeNumber, ref DeviceModeInfo mode, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int ChangeDisplaySettingsEx(string? deviceName, ref DeviceModeInfo mode, nint window, uint flags, nint parameter);
}

/// <summary>PHYSICAL_MONITOR.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct PHYSICAL_MONITOR
{
    public nint Handle;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Description;
}

/// <summary>MONITORINFOEXW: Flags 1 marks the primary monitor.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MonitorInfoEx
{
    public uint Size;
    public IntQuad Monitor;
    public IntQuad WorkArea;
    public uint Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string DeviceName;
}
