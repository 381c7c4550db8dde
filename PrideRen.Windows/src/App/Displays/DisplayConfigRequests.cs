using System.Runtime.InteropServices;

namespace App.Displays;

/// <summary>
/// DISPLAYCONFIG_PATH_INFO: one source-to-target path. With DISPLAYCONFIG_PATH_SUPPORT_VIRTUAL_MODE
/// set, each mode index union splits into 16-bit halves (clone group and source mode index;
/// desktop and target mode index), where 0xFFFF means "no mode"; the properties read both forms
/// as uint.MaxValue for "no mode".
/// </summary>
internal struct DisplayPath
{
    private const uint PathActive = 0x1;
    private const uint PathSupportVirtualMode = 0x8;
    private const ushort NoIndex = ushort.MaxValue;

    public DISPLAYCONFIG_PATH_SOURCE_INFO SourceInfo;
    public DISPLAYCONFIG_PATH_TARGET_INFO TargetInfo;
    public uint Flags;

    public readonly bool IsActive => (Flags & PathActive) != 0;

    public readonly bool SupportsVirtualModes => (Flags & PathSupportVirtualMode) != 0;

    public readonly uint SourceModeIndex => SupportsVirtualModes ? Widen(SourceInfo.ModeInfo.HighWord) : SourceInfo.ModeInfo.Value;

    public readonly uint TargetModeIndex => SupportsVirtualModes ? Widen(TargetInfo.ModeInfo.HighWord) : TargetInfo.ModeInfo.Value;

    public readonly uint DesktopModeIndex => SupportsVirtualModes ? Widen(TargetInfo.ModeInfo.LowWord) : uint.MaxValue;

    public void SetModeIndices(uint sourceIndex, uint targetIndex, uint desktopIndex)
    {
        if (SupportsVirtualModes)
        {
            SourceInfo.ModeInfo.HighWord = Narrow(sourceIndex);
            TargetInfo.ModeInfo.HighWord = Narrow(targetIndex);
            TargetInfo.ModeInfo.LowWord = Narrow(desktopIndex);
            return;
        }

        SourceInfo.ModeInfo.Value = sourceIndex;
        TargetInfo.ModeInfo.Value = targetIndex;
    }

    /// <summary>
    /// Turns the path into a supplied-topology entry: active, with no mode indices (the mode list
    /// is not sent with a supplied topology, so modes is not read), and on virtual-mode paths the
    /// given clone group, or none.
    /// </summary>
    public void AssignCloneGroup(ushort? cloneGroup, DISPLAYCONFIG_MODE_INFO[] modes)
    {
        Flags |= PathActive;
        SetModeIndices(uint.MaxValue, uint.MaxValue, uint.MaxValue);
        if (SupportsVirtualModes)
            SourceInfo.ModeInfo.CloneGroupId = cloneGroup ?? NoIndex;
    }

    private static uint Widen(ushort index) => index == NoIndex ? uint.MaxValue : index;

    private static ushort Narrow(uint index) => index == uint.MaxValue ? NoIndex : checked((ushort)index);
}

/// <summary>DISPLAYCONFIG_SOURCE_DEVICE_NAME: Name is the GDI device name, e.g. \\.\DISPLAY1.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string Name;
}

/// <summary>DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2; Flags holds the bit fields.</summary>
internal struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
    public uint Flags;
    public uint ColorEncoding;
    public uint BitsPerColorChannel;
    public uint ActiveColorMode;
}

/// <summary>DISPLAYCONFIG_SET_HDR_STATE; bit 0 of Flags enables HDR.</summary>
internal struct DISPLAYCONFIG_SET_HDR_STATE
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
    public uint Flags;
}

/// <summary>DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO.</summary>
internal struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
    public uint Value;
    public uint ColorEncoding;
    public uint BitsPerColorChannel;

    public readonly bool AdvancedColorSupported => (Value & 0x1) != 0;

    public readonly bool AdvancedColorEnabled => (Value & 0x2) != 0;

    public readonly bool AdvancedColorForceDisabled => (Value & 0x8) != 0;
}
