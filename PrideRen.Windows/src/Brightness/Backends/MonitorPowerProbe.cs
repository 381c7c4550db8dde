/*
 * Asks Windows to keep the display on and broadcasts a monitor-on system command to all top-level
 * windows, then logs the previous thread execution state and whether the broadcast succeeded.
 */
using PrideRen.Core.Abstractions;

namespace Brightness.Backends;

internal static class MonitorPowerProbe
{
    private const uint EsDisplayRequired = 0x00000002;
    private const uint WmSysCommand = 0x0112;
    private const nuint ScMonitorPower = 0xF170;
    /// <summary>
    /// For SC_MONITORPOWER, an lParam of -1 requests the monitor to turn on, as opposed to 1 for
    /// low power or 2 for off.
    /// </summary>
    private const nint MonitorOn = -1;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint TimeoutMilliseconds = 500;

    public static void LogMonitorPowerState(ILocalLog log)
    {
        // Without ES_CONTINUOUS, this resets the display idle timer once rather than holding the
        // display on; the return value is the previous state, or zero on failure.
        uint previousState = NativeMethods.SetThreadExecutionState(EsDisplayRequired);
        // SMTO_ABORTIFHUNG skips hung windows instead of waiting on them, and each window gets up
        // to 500 ms.
        nint result = NativeMethods.SendMessageTimeout(
            NativeMethods.HwndBroadcast,
            WmSysCommand,
            ScMonitorPower,
            MonitorOn,
            SmtoAbortIfHung,
            TimeoutMilliseconds,
            out _);

        // A zero result from SendMessageTimeout means failure or timeout and selects the other
        // text fragment.
        log.Information(
            LocalizedText.StringTable.GetString0(),
            LocalizedText.StringTable.GetString1() +
            previousState.ToString(LocalizedText.StringTable.GetString2()) +
            LocalizedText.StringTable.GetString3() +
            (result == 0
                ? LocalizedText.StringTable.GetString5()
                : LocalizedText.StringTable.GetString4()) +
            LocalizedText.StringTable.GetString6());
    }
}
