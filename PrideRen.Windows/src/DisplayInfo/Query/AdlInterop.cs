/*
 * Loads a native library, looks up its exports and turns raw function pointers into callable
 * delegates. An interface pointer's first pointer-sized word is the address of its function table,
 * and ReadVtable copies that table into one of the structs below. The caller then takes one field
 * and passes it to GetDelegate with the matching delegate type. The instance pointer always goes
 * in as the first argument. Release wraps that pattern for one entry and skips it when either
 * pointer is zero.
 */
using System.Runtime.InteropServices;

namespace DisplayInfo.Query;

/// <summary>
/// The AMD display library (ADLX) reached through its exported initializer and the function tables
/// of the objects it hands out. Every table starts with the IADLXInterface entries Acquire, Release
/// and QueryInterface; the fields after them follow the interface's method order.
/// </summary>
internal static class AdlInterop
{
    /// <summary>
    /// Returns zero on failure; SetLastError keeps the Win32 error code for
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint LoadLibrary(string fileName);

    /// <summary>
    /// GetProcAddress exists only in an ANSI form, so the export name is marshalled as ANSI; zero
    /// means the export is not found.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern nint GetProcAddress(nint module, string procName);

    /// <summary>
    /// T's parameters and calling convention must match the native entry exactly, or the call
    /// corrupts the stack or arguments.
    /// </summary>
    internal static T GetDelegate<T>(nint function) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(function);

    /// <summary>Reads the function table an interface pointer points to.</summary>
    internal static T ReadVtable<T>(nint instance) where T : struct
        => Marshal.PtrToStructure<T>(Marshal.ReadIntPtr(instance));

    /// <summary>Releases an interface; a zero handle or missing entry is ignored.</summary>
    internal static void Release(nint instance, nint release)
    {
        // Both pointers must be set, since a zero instance has nothing to release and a zero entry
        // cannot be called.
        if (instance != IntPtr.Zero && release != IntPtr.Zero)
            GetDelegate<ReleaseFunction>(release)(instance);
    }

    /// <summary>ADLXInitialize(version, IADLXSystem**).</summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int InitializeFunction(ulong version, out nint system);

    /// <summary>
    /// Release discards this return value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int ReleaseFunction(nint instance);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetDisplayServicesFunction(nint instance, out nint displayServices);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetListFunction(nint instance, out nint list);

    /// <summary>
    /// Returns the element count directly rather than a status code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate uint ListSizeFunction(nint instance);

    /// <summary>
    /// Valid indexes run from zero to one less than the value ListSizeFunction returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int ListAtFunction(nint instance, uint index, out nint item);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetEdidFunction(nint instance, out nint edid);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetColorControlFunction(nint instance, nint display, out nint control);

    /// <summary>
    /// Marshalled as a single byte, so only one byte is written; nonzero means supported.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int IsSupportedFunction(nint instance, out byte supported);

    /// <summary>
    /// The native side fills the three ints in the order IntRange declares them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetRangeFunction(nint instance, out IntRange range);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetValueFunction(nint instance, out int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int SetValueFunction(nint instance, int value);

    /// <summary>ADLX_IntRange.</summary>
    internal struct IntRange
    {
        /// <summary>
        /// Sequential layout, so the field order here is the native order.
        /// </summary>
        public int Minimum;
        public int Maximum;
        public int Step;
    }

    /// <summary>IADLXSystem.</summary>
    internal struct SystemVtable
    {
        /// <summary>
        /// PtrToStructure reads these fields by position, one pointer slot each, so adding,
        /// removing or reordering a field shifts every later entry.
        /// </summary>
        public nint GetHybridGraphicsType;
        public nint GetGPUs;
        public nint QueryInterface;
        public nint GetDisplaysServices;
    }

    /// <summary>IADLXDisplayServices.</summary>
    internal struct DisplayServicesVtable
    {
        public nint Acquire;
        public nint Release;
        public nint QueryInterface;
        /// <summary>
        /// Only as many slots as this struct declares are copied; entries past GetCustomColor are
        /// never read.
        /// </summary>
        public nint GetNumberOfDisplays;
        public nint GetDisplays;
        public nint Get3DLUT;
        public nint GetGamut;
        public nint GetGamma;
        public nint GetDisplayChangedHandling;
        public nint GetFreeSync;
        public nint GetVirtualSuperResolution;
        public nint GetGPUScaling;
        public nint GetScalingMode;
        public nint GetIntegerScaling;
        public nint GetColorDepth;
        public nint GetPixelFormat;
        public nint GetCustomColor;
    }

    /// <summary>IADLXDisplayList.</summary>
    internal struct DisplayListVtable
    {
        public nint Acquire;
        public nint Release;
        public nint QueryInterface;
        /// <summary>
        /// Size and At are called through ListSizeFunction and ListAtFunction.
        /// </summary>
        public nint Size;
        public nint Empty;
        public nint Begin;
        public nint End;
        public nint At;
    }

    /// <summary>IADLXDisplay.</summary>
    internal struct DisplayVtable
    {
        public nint Acquire;
        public nint Release;
        public nint QueryInterface;
        public nint ManufacturerId;
        public nint DisplayType;
        public nint ConnectorType;
        public nint Name;
        /// <summary>
        /// EDID is called through GetEdidFunction.
        /// </summary>
        public nint EDID;
    }

    /// <summary>IADLXDisplayCustomColor, its saturation entries.</summary>
    internal struct SaturationVtable
    {
        public nint Acquire;
        public nint Release;
        public nint QueryInterface;
        /// <summary>
        /// The hue slots are kept so that the saturation entries after them land on their own
        /// positions.
        /// </summary>
        public nint IsHueSupported;
        public nint GetHueRange;
        public nint GetHue;
        public nint SetHue;
        public nint IsSupported;
        public nint GetRange;
        public nint GetValue;
        public nint SetValue;
    }
}
