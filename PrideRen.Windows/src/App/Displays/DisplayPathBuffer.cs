/*
 * Opens every physical-monitor handle behind one display handle, keeps one chosen entry for reads
 * and writes, and releases the whole set on Dispose. Open must succeed first. ReadCapabilities and
 * GetVcpFeature retry the native call up to three times with a short sleep between tries, while
 * SetVcpFeature tries once. Native failures surface as Win32Exception carrying the last Win32
 * error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using App.Strings;

namespace App.Displays;

internal sealed class DisplayPathBuffer : IDisposable
{
    private PHYSICAL_MONITOR[]? _paths;
    private readonly PHYSICAL_MONITOR _path;

    public PHYSICAL_MONITOR Monitor => _path;

    private DisplayPathBuffer(PHYSICAL_MONITOR[] paths, int index)
    {
        _paths = paths;
        _path = paths[index];
    }

    public static DisplayPathBuffer Open(nint handle, int index)
    {
        if (!NativeDisplayApi.GetNumberOfPhysicalMonitorsFromHMONITOR(handle, out var count))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), StringDecoder.DecodedString146());
        }

        // A zero count or an index outside 0..count-1 throws before any handles are requested, so
        // nothing needs releasing.
        if (count == 0 || index < 0 || index >= count)
        {
            throw new InvalidOperationException(StringDecoder.DecodedString147());
        }

        PHYSICAL_MONITOR[] paths = new PHYSICAL_MONITOR[(int)count];
        if (!NativeDisplayApi.GetPhysicalMonitorsFromHMONITOR(handle, count, paths))
        {
            // On failure, only entries with a nonzero handle are destroyed, so slots the call
            // never filled are not passed back.
            PHYSICAL_MONITOR[] opened = paths.Where(static (path) => (nuint)path.Handle > 0).ToArray();
            if (opened.Length != 0)
            {
                NativeDisplayApi.DestroyPhysicalMonitors((uint)opened.Length, opened);
            }

            throw new Win32Exception(Marshal.GetLastWin32Error(), StringDecoder.DecodedString148());
        }

        return new DisplayPathBuffer(paths, index);
    }

    public string? ReadCapabilities()
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A length of zero or above 1048576 bytes counts as a failed attempt instead of being
            // allocated.
            if (NativeDisplayApi.GetCapabilitiesStringLength(Monitor.Handle, out uint length) && length > 0 && length <= 1048576)
            {
                byte[] buffer = new byte[(int)length];
                if (NativeDisplayApi.CapabilitiesRequestAndCapabilitiesReply(Monitor.Handle, buffer, length))
                {
                    // Text stops at the first zero byte, or uses the whole buffer if none is
                    // present.
                    int terminator = Array.IndexOf(buffer, (byte)0);
                    return System.Text.Encoding.ASCII.GetString(buffer, 0, terminator < 0 ? buffer.Length : terminator);
                }
            }

            // Sleeps 60 ms only after the first and second failures, so three misses wait about
            // 120 ms in total before null is returned.
            if (attempt < 2)
            {
                Thread.Sleep(60);
            }
        }

        return null;
    }

    public (uint Current, uint Maximum) GetVcpFeature(byte code)
    {
        Win32Exception? lastError = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (NativeDisplayApi.GetVCPFeatureAndVCPFeatureReply(Monitor.Handle, code, out var _, out var current, out var maximum))
            {
                return (current, maximum);
            }

            int error = Marshal.GetLastWin32Error();
            lastError = new Win32Exception(error, StringDecoder.DecodedString149() + code.ToString(StringDecoder.DecodedString150()) + StringDecoder.DecodedString151());
            if (attempt < 2)
            {
                Thread.Sleep(80);
            }
        }

        // lastError is set here, since each of the three failed attempts assigns it before
        // looping.
        throw lastError!;
    }

    public void SetVcpFeature(byte code, uint value)
    {
        if (!NativeDisplayApi.SetVCPFeature(Monitor.Handle, code, value))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, StringDecoder.DecodedString152() + code.ToString(StringDecoder.DecodedString150()) + StringDecoder.DecodedString151());
        }
    }

    public void Dispose()
    {
        // Exchange clears the field atomically, so a second or concurrent Dispose gets null and
        // does not destroy the handles twice.
        PHYSICAL_MONITOR[]? paths = System.Threading.Interlocked.Exchange(ref _paths, null);
        if (paths is { Length: > 0 })
        {
            NativeDisplayApi.DestroyPhysicalMonitors((uint)paths.Length, paths);
        }
    }
}
