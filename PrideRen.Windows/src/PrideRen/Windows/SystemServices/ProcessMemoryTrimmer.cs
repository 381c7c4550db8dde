/*
 * Asks Windows to remove as many pages as possible from the current process's working set,
 * ignoring the result and a missing psapi entry point.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrideRen.Windows.SystemServices;

public static class ProcessMemoryTrimmer
{
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(nint processHandle);

    public static void TrimCurrentProcess()
    {
        try
        {
            _ = EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }
        catch (EntryPointNotFoundException)
        {
        }
    }
}
