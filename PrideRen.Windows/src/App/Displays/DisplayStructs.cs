/*
 * Declares value types whose field order and explicit offsets copy the native layouts of the
 * Windows display-configuration structures, device-info requests and a DEVMODE-shaped record.
 * Structs without a layout attribute are sequential by default, so reordering, adding or retyping
 * a field changes what native code reads and writes. Every device-info request begins with the
 * same header, and its Type field selects the kind of request.
 */
using System.Runtime.InteropServices;

namespace App.Displays
{
    /// <summary>
    /// Four int edges in the same order as a Win32 RECT.
    /// </summary>
    internal struct IntQuad
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// A 64-bit adapter identifier split into an unsigned low half and a signed high half, so
    /// equality checks must compare both parts.
    /// </summary>
    internal struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    internal struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint Width;
        public uint Height;
        public uint PixelFormat;
        public IntPair Position;
    }

    internal struct DISPLAYCONFIG_2DREGION
    {
        public uint Cx;
        public uint Cy;
    }

    internal struct DISPLAYCONFIG_TARGET_MODE
    {
        public DISPLAYCONFIG_VIDEO_SIGNAL_INFO TargetVideoSignalInfo;
    }

    /// <summary>
    /// LowWord and HighWord overlay the low and high 16 bits of Value on a little-endian machine;
    /// for example, a Value of 0x00020001 reads as LowWord 1 and HighWord 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct UintWordUnion
    {
        [FieldOffset(0)]
        public uint Value;
        [FieldOffset(0)]
        public ushort LowWord;
        [FieldOffset(2)]
        public ushort HighWord;
    }

    internal struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator;
        public uint Denominator;
    }

    /// <summary>
    /// SourceMode and TargetMode share offset 16, so writing one overwrites the other, and only the
    /// field that InfoType selects is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal struct DISPLAYCONFIG_MODE_INFO
    {
        [FieldOffset(0)]
        public uint InfoType;
        [FieldOffset(4)]
        public uint Id;
        [FieldOffset(8)]
        public LUID AdapterId;
        /// <summary>
        /// AdapterId takes bytes 8 to 15, so the mode payload starts at 16, and Size = 64 fixes the
        /// total length whichever member of the overlay is larger.
        /// </summary>
        [FieldOffset(16)]
        public DISPLAYCONFIG_SOURCE_MODE SourceMode;
        [FieldOffset(16)]
        public DISPLAYCONFIG_TARGET_MODE TargetMode;
    }

    /// <summary>DISPLAYCONFIG_DEVICE_INFO_HEADER: Size is the size of the whole request.</summary>
    internal struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public DISPLAYCONFIG_DEVICE_INFO_TYPE Type;
        /// <summary>
        /// The header itself is 20 bytes (4 + 4 + 8 for the LUID + 4), so a request's Size is 20
        /// plus the bytes of its own fields.
        /// </summary>
        public uint Size;
        public LUID AdapterId;
        public uint Id;
    }

    /// <summary>
    /// Unicode marshalling makes MonitorFriendlyDeviceName take 128 bytes and MonitorDevicePath
    /// 256 bytes; longer managed strings are truncated when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MonitorDevicePath;
    }

    /// <summary>
    /// 20-byte header plus one int makes 24 bytes, the value its Header.Size takes.
    /// </summary>
    internal struct DpiScaleSetRequest
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
        public int RelativeStep;
    }

    internal struct DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
        public uint Flags;
    }

    /// <summary>
    /// Backed by int, so a value fits a 32-bit native field unchanged.
    /// </summary>
    internal enum ToggleState : int
    {
        Disabled = 0,
        Enabled = 1,
    }

    internal struct IntPair
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct DwordWordUnion
    {
        [FieldOffset(0)]
        public uint Value;
        /// <summary>
        /// CloneGroupId reads the low 16 bits of Value, and HighWord reads the upper 16.
        /// </summary>
        [FieldOffset(0)]
        public ushort CloneGroupId;
        [FieldOffset(2)]
        public ushort HighWord;
    }

    internal struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
    {
        public ulong PixelRate;
        public DISPLAYCONFIG_RATIONAL HSyncFreq;
        public DISPLAYCONFIG_RATIONAL VSyncFreq;
        public DISPLAYCONFIG_2DREGION ActiveSize;
        public DISPLAYCONFIG_2DREGION TotalSize;
        public uint VideoStandard;
        public uint ScanLineOrdering;
    }

    internal struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID AdapterId;
        public uint Id;
        /// <summary>
        /// A 32-bit overlay: Value as a whole, or its two 16-bit halves.
        /// </summary>
        public DwordWordUnion ModeInfo;
        public uint StatusFlags;
    }

    internal struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID AdapterId;
        public uint Id;
        public UintWordUnion ModeInfo;
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public DISPLAYCONFIG_RATIONAL RefreshRate;
        public uint ScanLineOrdering;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL; a 1-byte bool would shift StatusFlags and break the
        /// native size.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool TargetAvailable;
        public uint StatusFlags;
    }

    /// <summary>
    /// Device-info request types. GetDpiScale and SetDpiScale equal -3 and -4 when read as a
    /// signed 32-bit value, since the enum is uint-backed.
    /// </summary>
    internal enum DISPLAYCONFIG_DEVICE_INFO_TYPE : uint
    {
        GetSourceName = 1u,
        GetTargetName = 2u,
        GetAdvancedColorInfo = 9u,
        SetAdvancedColorState = 10u,
        GetAdvancedColorInfo2 = 15u,
        SetHdrState = 16u,
        GetDpiScale = 4294967293u,
        SetDpiScale = 4294967292u,
    }

    internal struct DpiScaleGetRequest
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER Header;
        /// <summary>
        /// The three step fields follow the header in this order, making a 32-byte request (20 + 3
        /// × 4), the value Header.Size takes.
        /// </summary>
        public int MinimumStep;
        public int CurrentStep;
        public int MaximumStep;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DeviceModeInfo
    {
        /// <summary>
        /// Under Unicode marshalling each 32-character string field takes 64 bytes of the native
        /// record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        /// <summary>
        /// A bit mask saying which of the later fields hold meaningful values.
        /// </summary>
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        /// <summary>
        /// PelsWidth and PelsHeight are the mode's size in pixels, and DisplayFrequency below is
        /// its refresh rate in hertz.
        /// </summary>
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int ICMMethod;
        public int ICMIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }
}
