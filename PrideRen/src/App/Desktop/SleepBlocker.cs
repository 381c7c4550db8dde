/*
 * Wraps a sleep-prevention service so that switching it on or off never throws: a change is logged
 * only when the requested state differs from the current one, and any failure is logged and
 * reported as false.
 */
using PrideRen.Core.Abstractions;

namespace App.Desktop;

sealed class SleepBlocker : IDisposable
{
    private readonly IPreventSleepService preventSleepService;
    private readonly ILocalLog log;

    public SleepBlocker(IPreventSleepService preventSleepService, ILocalLog log)
    {
        this.preventSleepService = preventSleepService;
        this.log = log;
    }

    public bool TrySetActive(bool enabled)
    {
        try
        {
            var stateChanged = preventSleepService.IsActive != enabled;
            preventSleepService.SetActive(enabled);
            if (stateChanged)
            {
                log.Information(nameof(SleepBlocker), enabled
                    ? "Disabled Windows sleep while a monitor action is in progress"
                    : "Restored normal Windows sleep policy");
            }

            // Success means the service reports the requested state afterwards, not just that
            // SetActive returned without error.
            return preventSleepService.IsActive == enabled;
        }
        catch (Exception exception)
        {
            log.Error(nameof(SleepBlocker), enabled
                ? "Failed to disable Windows sleep during a monitor action"
                : "Failed to restore normal Windows sleep policy after a monitor action", exception);
            return false;
        }
    }

    /// <summary>
    /// Switches prevention off before disposing the service; an error while switching off is logged
    /// rather than thrown.
    /// </summary>
    public void Dispose()
    {
        TrySetActive(false);
        preventSleepService.Dispose();
    }
}
