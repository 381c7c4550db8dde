using System.Runtime.InteropServices;
using PrideRen.Core.Models;

namespace DisplayInfo.Query;

/// <summary>The window and monitor queries the placement backend makes.</summary>
internal interface IWindowQuery
{
    IReadOnlyList<WindowRecord> GetMonitors();
    bool TryGetPlacement(string deviceName, out WindowPlacementRect placement);
    /// <summary>Sets the thread's DPI awareness context and returns the previous one, or zero.</summary>
    nint SetThreadDpiAwarenessContext(nint context);
    bool IsVisible(nint window);
    /// <summary>The window's ancestor of the given kind (2 = root).</summary>
    nint GetAncestor(nint window, uint command);
    /// <summary>The window's owner, or zero.</summary>
    nint GetOwner(nint window);
    /// <summary>The window style.</summary>
    long GetStyle(nint window);
    /// <summary>The extended window style.</summary>
    long GetExtendedStyle(nint window);
    /// <summary>True for a window that stopped responding.</summary>
    bool IsHung(nint window);
    /// <summary>True when DWM cloaks the window.</summary>
    bool TryIsCloaked(nint window, out bool value);
    /// <summary>True for a minimized window.</summary>
    bool IsMinimized(nint window);
    /// <summary>True for a maximized window.</summary>
    bool IsMaximized(nint window);
    bool TryGetTitle(nint window, out string title);
    bool TryGetBounds(nint window, out WindowPlacementRect bounds);
    bool TryGetPlacementData(nint window, out WindowPlacementData placement, out int error);
    bool TrySetPlacementData(nint window, WindowPlacementData placement, out int error);
    bool ShowWindow(nint window, int command);
    bool TrySetBounds(nint window, WindowPlacementRect bounds, out int error);
}

/// <summary>A GDI display: its device name and its device interface path.</summary>
internal sealed record WindowRecord(string DeviceName, string Path)
{
    public string GetDeviceName() => DeviceName;

    public string GetPath() => Path;
}

/// <summary>RECT.</summary>
internal struct RectInt
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>MONITORINFOEXW.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MonitorDeviceEntry
{
    public uint Cb;
    public RectInt MonitorRect;
    public RectInt WorkRect;
    public uint Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string DeviceName;
}

/// <summary>WINDOWPLACEMENT.</summary>
internal struct WindowPlacementData
{
    public uint Length;
    public uint Flags;
    public uint ShowCmd;
    public int MinPositionX;
    public int MinPositionY;
    public int MaxPositionX;
    public int MaxPositionY;
    public RectInt NormalPosition;
}
