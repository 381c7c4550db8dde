/*
 * Picks a brightness backend: internal panels use Windows when WMI is available, other monitors
 * use DDC/CI when available, and anything else is Unsupported.
 */
using PrideRen.Core.Models;

namespace Brightness.Backends
{
    internal static class BrightnessBackendSelector
    {
        internal static MonitorBrightnessBackend SelectBackend(bool isInternalPanel, bool wmiAvailable, bool ddcAvailable)
        {
            if (!isInternalPanel)
            {
                return ddcAvailable ? MonitorBrightnessBackend.DdcCi : MonitorBrightnessBackend.Unsupported;
            }

            return wmiAvailable ? MonitorBrightnessBackend.Windows : MonitorBrightnessBackend.Unsupported;
        }
    }
}
