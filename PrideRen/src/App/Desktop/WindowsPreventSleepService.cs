using System.ComponentModel;
using System.Runtime.InteropServices;
using PrideRen.Core.Abstractions;

namespace App.Desktop;

/// <summary>
/// Keeps Windows from sleeping through a power request (PowerCreateRequest with the given reason,
/// PowerSetRequest / PowerClearRequest of PowerRequestSystemRequired). The request belongs to the
/// process, so any thread may switch it.
/// </summary>
internal sealed class WindowsPreventSleepService : IPreventSleepService
{
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x1;
    private const int PowerRequestSystemRequired = 1;

    private readonly object gate = new();
    private readonly string reason;
    private IntPtr request;

    public WindowsPreventSleepService(string reason)
    {
        this.reason = reason;
    }

    public bool IsActive { get; private set; }

    public void SetActive(bool enabled)
    {
        lock (gate)
        {
            if (enabled == IsActive)
            {
                return;
            }

            if (request == IntPtr.Zero)
            {
                var context = new ReasonContext { Version = PowerRequestContextVersion, Flags = PowerRequestContextSimpleString, SimpleReasonString = reason };
                request = PowerCreateRequest(ref context);
                if (request == new IntPtr(-1) || request == IntPtr.Zero)
                {
                    request = IntPtr.Zero;
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            if (!(enabled ? PowerSetRequest(request, PowerRequestSystemRequired) : PowerClearRequest(request, PowerRequestSystemRequired)))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            IsActive = enabled;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (request == IntPtr.Zero)
            {
                return;
            }

            if (IsActive)
            {
                PowerClearRequest(request, PowerRequestSystemRequired);
                IsActive = false;
            }

            CloseHandle(request);
            request = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerSetRequest(IntPtr powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerClearRequest(IntPtr powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
