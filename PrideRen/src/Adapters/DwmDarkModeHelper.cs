/*
 * Turns a WPF window's dark title bar on or off through the DWM API, trying attribute 20 first and
 * falling back to 19 if that call fails. Each native call is wrapped so that a missing library, a
 * missing entry point or a native fault reports failure instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Adapters;

internal static class DwmDarkModeHelper
{
     private const uint DwmwaUseImmersiveDarkMode = 20u;

     private const uint DwmwaUseImmersiveDarkModeLegacy = 19u;

     [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
     private static extern int DwmSetWindowAttribute(nint hwnd, uint attribute, ref int value, uint size);

     public static void SetDarkMode(Window window, bool enabled)
     {
          if (!OperatingSystem.IsWindows() || window == null)
          {
               return;
          }
          var hwnd = new WindowInteropHelper(window).Handle;
          // The handle stays zero until the window's native handle exists, and in that case
          // nothing is applied.
          if (hwnd == IntPtr.Zero)
          {
               return;
          }
          var value = enabled ? 1 : 0;
          if (TrySetAttribute(hwnd, DwmwaUseImmersiveDarkMode, value))
          {
               return;
          }
          TrySetAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, value);
     }

     private static bool TrySetAttribute(nint hwnd, uint attribute, int value)
     {
          try
          {
               // The call returns an HRESULT, and only zero counts as success. The size passed is
               // that of a 4-byte int.
               return DwmSetWindowAttribute(hwnd, attribute, ref value, (uint)Marshal.SizeOf<int>()) == 0;
          }
          catch (DllNotFoundException)
          {
               return false;
          }
          catch (EntryPointNotFoundException)
          {
               return false;
          }
          catch (SEHException)
          {
               return false;
          }
     }
}
