/*
 * Puts Win32 and DWM calls behind the IWindowQuery interface, both for finding monitors and for
 * inspecting and placing windows. Most members pass straight through to NativeMethods. The Try
 * methods turn native success results into a bool and hand their data back through out parameters.
 * The placement and bounds setters also report a Win32 error code, which is read right after a
 * failed call and is 0 on success. No state is kept between calls.
 */
using Brightness.Backends;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace DisplayInfo.Query
{
    /// <summary>Win32 implementation of window and monitor queries.</summary>
    internal sealed class WindowNativeAdapter : IWindowQuery
    {
        /// <summary>
        /// Converts each monitor from MonitorCatalog into a record of display name and device path,
        /// and builds the array at once so later enumeration does not query again.
        /// </summary>
        public IReadOnlyList<WindowRecord> GetMonitors()
        {
            return MonitorCatalog.EnumerateMonitors().Select(display => new WindowRecord(display.GetName(), display.GetDevicePath())).ToArray();
        }

        /// <summary>
        /// Finds the monitor whose device name matches, ignoring case, and returns its work area
        /// rather than its full bounds. False means no enumerated monitor matched, or no matching
        /// monitor's info could be read.
        /// </summary>
        public bool TryGetPlacement(string deviceName, out WindowPlacementRect placement)
        {
            WindowPlacementRect foundPlacement = default;
            bool found = false;
            NativeMethods.MonitorEnumProc callback = (nint monitor, nint deviceContext, ref RectInt bounds, nint data) =>
            {
                // GetMonitorInfo needs the size field set to the struct size before the call.
                var entry = new MonitorDeviceEntry { Cb = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MonitorDeviceEntry>() };
                if (!NativeMethods.GetMonitorInfo(monitor, ref entry) || !string.Equals(entry.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                foundPlacement = new WindowPlacementRect(entry.WorkRect.Left, entry.WorkRect.Top, entry.WorkRect.Right, entry.WorkRect.Bottom);
                found = true;
                // Returning false stops the enumeration at the first match.
                return false;
            };
            // The enumeration calls the callback synchronously, so found and foundPlacement are
            // already set when they are read below.
            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
            placement = foundPlacement;
            return found;
        }

        public nint SetThreadDpiAwarenessContext(nint context) => NativeMethods.SetThreadDpiAwarenessContext(context);

        public bool IsVisible(nint window) => NativeMethods.IsWindowVisible(window);

        public nint GetAncestor(nint window, uint command) => NativeMethods.GetAncestor(window, command);

        public nint GetOwner(nint window) => NativeMethods.GetWindow(window, 4);

        public long GetStyle(nint window) => NativeMethods.GetWindowLongPtr(window, -16).ToInt64();

        public long GetExtendedStyle(nint window) => NativeMethods.GetWindowLongPtr(window, -20).ToInt64();

        public bool IsHung(nint window) => NativeMethods.IsHungAppWindow(window);

        public bool TryIsCloaked(nint window, out bool value)
        {
            // value is taken from the attribute even when the call fails. It only means something
            // when the method returns true, which happens on a zero result code.
            var result = NativeMethods.DwmGetWindowAttribute(window, 14, out var attribute, 4);
            value = attribute != 0;
            return result == 0;
        }

        public bool IsMinimized(nint window) => NativeMethods.IsIconic(window);

        public bool IsMaximized(nint window) => NativeMethods.IsZoomed(window);

        public bool TryGetTitle(nint window, out string title)
        {
            title = string.Empty;
            int length = NativeMethods.GetWindowTextLength(window);
            // A zero length counts as success with an empty title, so a window with no text looks
            // the same as one whose length query failed.
            if (length == 0)
            {
                return true;
            }

            // The extra slot leaves room for the terminating null. If the copy returns zero or
            // less, the method reports failure and title stays empty.
            var builder = new System.Text.StringBuilder(length + 1);
            if (NativeMethods.GetWindowText(window, builder, builder.Capacity) <= 0)
            {
                return false;
            }

            title = builder.ToString();
            return true;
        }

        public bool TryGetBounds(nint window, out WindowPlacementRect bounds)
        {
            if (!NativeMethods.GetWindowRect(window, out var rect))
            {
                bounds = default;
                return false;
            }

            bounds = new WindowPlacementRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
            return true;
        }

        public bool TryGetPlacementData(nint window, out WindowPlacementData placement, out int error)
        {
            // The Length field must hold the struct size before GetWindowPlacement is called.
            placement = new WindowPlacementData { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WindowPlacementData>() };
            bool succeeded = NativeMethods.GetWindowPlacement(window, ref placement);
            error = succeeded ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return succeeded;
        }

        public bool TrySetPlacementData(nint window, WindowPlacementData placement, out int error)
        {
            bool succeeded = NativeMethods.SetWindowPlacement(window, in placement);
            error = succeeded ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return succeeded;
        }

        public bool ShowWindow(nint window, int command) => NativeMethods.ShowWindow(window, command);

        public bool TrySetBounds(nint window, WindowPlacementRect bounds, out int error)
        {
            // The rect's edges are turned into a position plus Width and Height, because
            // SetWindowPos takes a size rather than right and bottom edges.
            bool succeeded = NativeMethods.SetWindowPos(window, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 532u);
            error = succeeded ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return succeeded;
        }

    }
}
