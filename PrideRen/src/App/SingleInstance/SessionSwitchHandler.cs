/*
 * Applies automation presets when the Windows session is locked or unlocked. The constructor
 * subscribes to the notifier and starts it, so events can arrive before construction returns. Each
 * accepted lock or unlock is chained onto the previous handler's task, so handlers run one at a
 * time in arrival order, and GetPendingWork exposes the tail of that chain for callers that need
 * to await it. Each handler runs the optional prepare callback, looks up the enabled automation
 * for that trigger, applies the matching preset, and ends with the optional after callback.
 * Handlers that start after Dispose skip all of this.
 */
using Microsoft.Win32;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using StringTables;

namespace App.SingleInstance;

internal sealed class SessionSwitchHandler : System.IDisposable
{
    public SessionSwitchHandler(
        AppSettings settings,
        ISessionSwitchNotifier notifier,
        Func<Preset, Task> applyPreset,
        ILocalLog log,
        Func<SessionSwitchReason, Task>? prepareForEvent = null,
        Func<SessionSwitchReason, Task>? afterEvent = null)
    {
        this.settings = settings;
        this.notifier = notifier;
        this.applyPreset = applyPreset;
        this.log = log;
        this.prepareForEvent = prepareForEvent;
        this.afterEvent = afterEvent;
        this.notifier.SubscribeSessionSwitch(OnSessionSwitch);
        this.notifier.Begin();
    }

    private void OnSessionSwitch(SessionSwitchReason reason)
    {
        // Other reasons are ignored, and a reason equal to the last accepted one is dropped, so
        // two locks with no unlock between them apply the lock preset once.
        if (disposed || reason is not SessionSwitchReason.SessionLock and not SessionSwitchReason.SessionUnlock || lastReason == reason)
        {
            return;
        }

        lastReason = reason;

        lock (sync)
        {
            pending = HandleSessionEventAsync(pending, reason);
        }
    }

    internal Task GetPendingWork()
    {
        lock (sync)
        {
            return pending;
        }
    }

    private async Task HandleSessionEventAsync(Task previous, SessionSwitchReason reason)
    {
        try
        {
            // A fault in the previous handler is swallowed so one failure does not stop later
            // events from being handled.
            await previous.ConfigureAwait(false);
        }
        catch
        {
        }

        if (disposed)
        {
            return;
        }

        try
        {
            await InvokeCallbackAsync(prepareForEvent, reason, StringTable.LoadString3911()).ConfigureAwait(false);

            // Only the automation enabled for the matching trigger type is used; with none, the
            // handler returns early, though the after callback in finally still runs.
            Guid? presetId = reason == SessionSwitchReason.SessionLock
                ? PrideRen.Core.Models.AutomationSettings.FindEnabledAutomation<SessionLockAutomationTrigger>(settings)?.PresetId
                : PrideRen.Core.Models.AutomationSettings.FindEnabledAutomation<SessionUnlockAutomationTrigger>(settings)?.PresetId;
            if (!presetId.HasValue)
            {
                return;
            }

            Preset? preset = settings.Presets.FirstOrDefault(p => p.Id == presetId.Value);
            if (preset == null)
            {
                log.Information(StringTable.LoadString3912(), $"{StringTable.LoadString3894()}{presetId.Value}{StringTable.LoadString3913()}{DescribeReason(reason)}{StringTable.LoadString3896()}");
                return;
            }

            log.Information(StringTable.LoadString3912(), $"{DescribeReason(reason)}{StringTable.LoadString3898()}{preset.Name}{StringTable.K()}");
            await applyPreset(preset).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures from preset lookup or applying are logged instead of rethrown, so the task
            // returned by GetPendingWork completes normally.
            log.Error(StringTable.LoadString3912(), DescribeReason(reason) + StringTable.LoadString3899(), ex);
        }
        finally
        {
            await InvokeCallbackAsync(afterEvent, reason, StringTable.LoadString3907()).ConfigureAwait(false);
        }
    }

    private static string DescribeReason(SessionSwitchReason reason)
    {
        return reason == SessionSwitchReason.SessionLock ? StringTable.aed() : StringTable.aeD();
    }

    private async Task InvokeCallbackAsync(Func<SessionSwitchReason, Task>? callback, SessionSwitchReason reason, string name)
    {
        if (callback == null)
        {
            return;
        }

        try
        {
            await callback(reason).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            log.Error(StringTable.LoadString3912(), DescribeReason(reason) + StringTable.LoadString3914() + name + StringTable.LoadString3915(), ex);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before unsubscribing so handlers still queued see it and return early.
        disposed = true;
        notifier.UnsubscribeSessionSwitch(OnSessionSwitch);
        notifier.Dispose();
    }

    private readonly object sync = new object();
    private readonly AppSettings settings;
    private readonly ISessionSwitchNotifier notifier;
    private readonly Func<Preset, Task> applyPreset;
    private readonly Func<SessionSwitchReason, Task>? prepareForEvent;
    private readonly Func<SessionSwitchReason, Task>? afterEvent;
    private readonly ILocalLog log;
    private Task pending = Task.CompletedTask;
    private SessionSwitchReason? lastReason;
    private bool disposed;
}
