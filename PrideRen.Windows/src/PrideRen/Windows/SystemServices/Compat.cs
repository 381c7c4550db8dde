/*
 * Reports whether the process runs with package identity, working this out once when the class is
 * first used. It also logs the outcome of asking Windows to keep the display on and broadcasting a
 * monitor power-on request.
 */
using System.Runtime.CompilerServices;
using App.Strings;

namespace PrideRen.Windows.SystemServices
{
    public static class AppPackageInfo
    {
        private const int ErrorInsufficientBuffer = 122;
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName")]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.IntPtr packageFullName);
        public static bool IsPackaged
        {
            get
            {
                return isPackaged;
            }
        }
        private static bool DetectPackaged()
        {
            try
            {
                var length = 0;
                // With a zero length and no buffer, only a packaged process gets back 122 (buffer
                // too small), so any other return counts as unpackaged.
                return GetCurrentPackageFullName(ref length, System.IntPtr.Zero) == ErrorInsufficientBuffer;
            }
            catch (System.EntryPointNotFoundException)
            {
                // Systems without this export are treated as unpackaged.
                return false;
            }
        }
        /// <summary>
        /// Computed by the static initializer, so IsPackaged never checks again.
        /// </summary>
        private static readonly bool isPackaged = DetectPackaged();
    }
}
namespace App.Displays
{
    internal static class SystemStateLogger
    {
        public static void LogSystemState(PrideRen.Core.Abstractions.ILocalLog log)
        {
            // Flag 2 asks Windows to keep the display required; the return value is the previous
            // state, or 0 on failure.
            var previousState = NativeDisplayApi.SetThreadExecutionState(2u);
            // Broadcasts WM_SYSCOMMAND with SC_MONITORPOWER and lParam -1, which turns monitors
            // on. It aborts for hung windows and waits at most 500 ms, and a zero result means
            // failure or timeout and picks the other log text.
            var broadcastResult = NativeDisplayApi.SendMessageTimeout(NativeDisplayApi.HWND_BROADCAST, 0x112u, (nuint)0xF170, new System.IntPtr(-1), 2u, 500u, out var messageResult);
            log.Information(StringDecoder.DecodedString0(), $"{StringDecoder.DecodedString1()}{previousState.ToString(StringDecoder.DecodedString2())}{StringDecoder.DecodedString3()}{(broadcastResult == 0 ? StringDecoder.DecodedString5() : StringDecoder.DecodedString4())}{StringDecoder.DecodedString6()}");
        }
    }
}
