using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrideRen.Windows.SystemServices;

public static class ProcessMemoryTrimmer
{
    /// <summary>
    ///     Asks Windows to trim the working set of the current process.
    /// </summary>
    public static void TrimCurrentProcess()
    {
        try
        {
            // The returned bool is ignored, so trimming is best effort. The handle comes from a
            // Process that is not disposed.
            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);
}
