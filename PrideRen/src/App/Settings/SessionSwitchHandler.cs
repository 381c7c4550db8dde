/*
 * Reacts to session lock and unlock events by applying the preset named by the matching enabled
 * automation in the app settings. Each accepted event is chained after the previous one, so
 * switches run in arrival order, and an event with the same reason as the last one is dropped. For
 * each switch the optional prepare callback runs first, then the preset is looked up and applied.
 * The optional after callback always runs last, even when lookup or apply fails. Errors from
 * callbacks and from applying a preset are logged, not thrown.
 */
using System.Linq;

namespace App.Settings;

internal sealed class SessionSwitchHandler : System.IDisposable
{
    private readonly PrideRen.Core.Models.AppSettings appSettings;
    private readonly SessionMonitor sessionMonitor;
    private readonly System.Func<PrideRen.Core.Models.Preset, global::System.Threading.Tasks.Task> applyPreset;
    private readonly System.Func<global::Microsoft.Win32.SessionSwitchReason, global::System.Threading.Tasks.Task> prepareCallback;
    private readonly System.Func<global::Microsoft.Win32.SessionSwitchReason, global::System.Threading.Tasks.Task> afterCallback;
    private readonly PrideRen.Core.Abstractions.ILocalLog log;
    private readonly object gate = new();
    /// <summary>
    /// Tail of the chain of switch runs, exposed through PendingWork so callers can await
    /// outstanding switches.
    /// </summary>
    private global::System.Threading.Tasks.Task switchTask = global::System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Reason of the last accepted event, null until the first one.
    /// </summary>
    private global::System.Nullable<global::Microsoft.Win32.SessionSwitchReason> lastReason;
    private bool disposed;

    public SessionSwitchHandler(
        PrideRen.Core.Models.AppSettings settings,
        SessionMonitor userSessionService,
        global::System.Func<PrideRen.Core.Models.Preset, global::System.Threading.Tasks.Task> applyPresetAsync,
        PrideRen.Core.Abstractions.ILocalLog logger,
        global::System.Func<global::Microsoft.Win32.SessionSwitchReason, global::System.Threading.Tasks.Task> prepareForEvent = null,
        global::System.Func<global::Microsoft.Win32.SessionSwitchReason, global::System.Threading.Tasks.Task> afterEvent = null)
    {
        appSettings = settings;
        sessionMonitor = userSessionService;
        applyPreset = applyPresetAsync;
        log = logger;
        prepareCallback = prepareForEvent;
        afterCallback = afterEvent;
        sessionMonitor.A(new global::System.Action<global::Microsoft.Win32.SessionSwitchReason>(HandleSessionSwitch));
        sessionMonitor.A();
    }

    internal global::System.Threading.Tasks.Task PendingWork
    {
        get
        {
            lock (gate) return switchTask;
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing. Switch runs that have not started yet see the flag
        // and return early.
        if (disposed) return;
        disposed = true;
        sessionMonitor.a(new global::System.Action<global::Microsoft.Win32.SessionSwitchReason>(HandleSessionSwitch));
        sessionMonitor.Dispose();
    }

    private void HandleSessionSwitch(global::Microsoft.Win32.SessionSwitchReason reason)
    {
        // Only lock and unlock are handled. Other reasons, such as console or remote connects, are
        // ignored.
        if (disposed || (reason != global::Microsoft.Win32.SessionSwitchReason.SessionUnlock && reason != global::Microsoft.Win32.SessionSwitchReason.SessionLock))
            return;
        // Example: lock, lock, unlock starts only two runs, one for the first lock and one for the
        // unlock.
        if (lastReason == reason) return;
        lastReason = reason;
        lock (gate)
        {
            // Each run first awaits the one stored here before it.
            switchTask = RunSwitchAsync(switchTask, reason);
        }
    }

    private async global::System.Threading.Tasks.Task RunSwitchAsync(
        global::System.Threading.Tasks.Task previousTask,
        global::Microsoft.Win32.SessionSwitchReason reason)
    {
        try
        {
            // A failed earlier run must not block this one, so its exception is discarded.
            await previousTask.ConfigureAwait(false);
        }
        catch
        {
        }

        // After disposal a queued run skips all its work, including both callbacks.
        if (disposed) return;

        try
        {
            try
            {
                await RunCallbackWithStatusAsync(prepareCallback, reason, Resources.UiStrings.auR()).ConfigureAwait(false);

                var presetId = reason == global::Microsoft.Win32.SessionSwitchReason.SessionLock
                    ? PrideRen.Core.Models.AutomationSettings.FindEnabledAutomation<PrideRen.Core.Models.SessionLockAutomationTrigger>(appSettings)?.PresetId
                    : PrideRen.Core.Models.AutomationSettings.FindEnabledAutomation<PrideRen.Core.Models.SessionUnlockAutomationTrigger>(appSettings)?.PresetId;
                // If no enabled automation exists for this reason, nothing is applied, but the
                // finally block still runs the after callback.
                if (!presetId.HasValue) return;

                var preset = appSettings.Presets.FirstOrDefault(item => item.Id == presetId.Value);
                // The automation may name a preset id that is not in the list. This is logged as
                // information, not as an error.
                if (preset is null)
                {
                    log.Information(Resources.UiStrings.aur(), $"{Resources.UiStrings.auI()}{presetId.Value}{Resources.UiStrings.auS()}{GetReasonText(reason)}{Resources.UiStrings.auJ()}");
                    return;
                }

                log.Information(Resources.UiStrings.aur(), GetReasonText(reason) + Resources.UiStrings.auK() + preset.Name + Resources.UiStrings.P());
                await applyPreset(preset).ConfigureAwait(false);
            }
            catch (global::System.Exception exception)
            {
                log.Error(Resources.UiStrings.aur(), $"{GetReasonText(reason)}{Resources.UiStrings.auk()}", exception);
            }
        }
        finally
        {
            await RunCallbackWithStatusAsync(afterCallback, reason, Resources.UiStrings.auP()).ConfigureAwait(false);
        }
    }

    private async global::System.Threading.Tasks.Task RunCallbackWithStatusAsync(
        global::System.Func<global::Microsoft.Win32.SessionSwitchReason, global::System.Threading.Tasks.Task> callback,
        global::Microsoft.Win32.SessionSwitchReason reason,
        string action)
    {
        // A missing callback does nothing. A failing one is logged with its action label and not
        // rethrown, so the switch goes on.
        if (callback is null) return;
        try
        {
            await callback(reason).ConfigureAwait(false);
        }
        catch (global::System.Exception exception)
        {
            log.Error(Resources.UiStrings.aur(), $"{GetReasonText(reason)}{Resources.UiStrings.aus()}{action}{Resources.UiStrings.auT()}", exception);
        }
    }

    private static string GetReasonText(global::Microsoft.Win32.SessionSwitchReason reason) => reason == global::Microsoft.Win32.SessionSwitchReason.SessionLock
        ? Resources.UiStrings.aMV()
        : Resources.UiStrings.aMu();
}
