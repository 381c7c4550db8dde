using System.ComponentModel;
using System.Runtime.InteropServices;
using App.Strings;

namespace App.Displays;

internal sealed class DisplayPathBuffer : IDisposable
{
    private O[]? _paths;
    private readonly O _path;

    public O Path => _path;

    private DisplayPathBuffer(O[] paths, int index)
    {
        _paths = paths;
        _path = paths[index];
    }

    /// <summary>
    /// Opens every path on the handle and keeps the one at index; count must be nonzero and index
    /// within 0..count-1.
    /// </summary>
    public static DisplayPathBuffer Open(nint handle, int index)
    {
        if (!NativeDisplayApi.a(handle, out var count))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), StringDecoder.DecodedString146());
        }

        if (count == 0 || index < 0 || index >= count)
        {
            throw new InvalidOperationException(StringDecoder.DecodedString147());
        }

        O[] paths = new O[(int)count];
        // On failure, entries already holding a nonzero handle go to the release call Dispose
        // uses, so none stay open.
        if (!NativeDisplayApi.A(handle, count, paths))
        {
            O[] opened = paths.Where(static (path) => (nuint)path.A > 0).ToArray();
            if (opened.Length != 0)
            {
                NativeDisplayApi.A((uint)opened.Length, opened);
            }

            throw new Win32Exception(Marshal.GetLastWin32Error(), StringDecoder.DecodedString148());
        }

        return new DisplayPathBuffer(paths, index);
    }

    public string? ReadDeviceName()
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Up to three tries, 60 ms apart; a length of zero or above 1,048,576 bytes counts as
            // a failure. Text ends at the first zero byte, or spans the whole buffer.
            if (NativeDisplayApi.B(Path.A, out uint length) && length > 0 && length <= 1048576)
            {
                byte[] buffer = new byte[(int)length];
                if (NativeDisplayApi.A(Path.A, buffer, length))
                {
                    int terminator = Array.IndexOf(buffer, (byte)0);
                    return System.Text.Encoding.ASCII.GetString(buffer, 0, terminator < 0 ? buffer.Length : terminator);
                }
            }

            if (attempt < 2)
            {
                Thread.Sleep(60);
            }
        }

        return null;
    }

    public (uint Index, uint TotalModes) QueryDeviceInfo(byte code)
    {
        Win32Exception? lastError = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (NativeDisplayApi.A(Path.A, code, out var _, out var index, out var totalModes))
            {
                return (index, totalModes);
            }

            int error = Marshal.GetLastWin32Error();
            lastError = new Win32Exception(error, StringDecoder.DecodedString149() + code.ToString(StringDecoder.DecodedString150()) + StringDecoder.DecodedString151());
            if (attempt < 2)
            {
                Thread.Sleep(80);
            }
        }

        // Never null here, since the loop runs at least once; this is the third attempt's error.
        throw lastError!;
    }

    public void SetDeviceInfo(byte code, uint value)
    {
        if (!NativeDisplayApi.A(Path.A, code, value))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, StringDecoder.DecodedString152() + code.ToString(StringDecoder.DecodedString150()) + StringDecoder.DecodedString151());
        }
    }

    public void Dispose()
    {
        // The exchange makes a second Dispose a no-op instead of releasing the handles twice.
        O[]? paths = System.Threading.Interlocked.Exchange(ref _paths, null);
        if (paths is { Length: > 0 })
        {
            NativeDisplayApi.A((uint)paths.Length, paths);
        }
    }
}
