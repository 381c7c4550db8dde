/*
 * Declares the kernel32 imports used to load a native library at run time and look up its exports,
 * plus the Cdecl delegate types those exports are called through. A pointer from GetProcAddress
 * has to be turned into one of these delegates before managed code can call it, so each delegate's
 * signature must match its native function exactly. The uint Id constants and ProtocolVersion are
 * fixed numbers kept next to the imports.
 */
using System.Runtime.InteropServices;

namespace Buffers
{
    internal static class KernelImports
    {
        internal const int ProtocolVersion = 2;
        internal const uint InitializeId = 22079528u;
        internal const uint EnumPhysicalGpusId = 3853292063u;
        internal const uint ReadGpuValueId = 3131752396u;
        internal const uint FindDisplayId = 901943604u;
        internal const uint GetColorDataId = 1082515013u;
        internal const uint SetColorDataId = 388237748u;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why loading failed when the returned
        /// handle is zero.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryA", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern nint LoadLibraryA(string fileName);

        /// <summary>
        /// Returns zero when the module has no export of that name, and the name is passed as an
        /// ANSI string.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern nint GetProcAddress(nint module, string procName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate nint ModuleFunctionDelegate(uint size);

        /// <summary>
        /// [In][Out] copies the caller-allocated array to native code and back, so the array must
        /// be large enough before the call, and count reports a number of entries.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int EnumerateDelegate([In] [Out] nint[] items, out int count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal delegate int OpenModuleDelegate([MarshalAs(UnmanagedType.LPStr)] string name, out nint handle);

        /// <summary>
        /// The record is passed by reference, so the callee fills the caller's record in place.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int QueryInfoDelegate(nint handle, int index, ref NativeRecord record);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int InitializeDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int ReadValueDelegate(nint handle, out int value);

        /// <summary>
        /// Four 32-bit fields laid out in order, 16 bytes in all.
        /// </summary>
        internal struct NativeRecord
        {
            public uint Version;
            public int CurrentLevel;
            public int MinimumLevel;
            public int MaximumLevel;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int WriteDelegate(nint handle, int index, int value);
    }
}
