/*
 * On each resume event, runs a restoration sequence chained behind the previous one, so sequences
 * never overlap and run in event order. Each run awaits the optional before-step, refreshes the
 * monitor list, looks up the preset named by the enabled resume automation, applies it, and then
 * runs the optional after-step. Failures are logged and do not stop later runs. Disposal is
 * checked between steps, so a queued or running sequence stops at its next checkpoint.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Adapters;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using Microsoft.Win32;

namespace App.Settings;

internal sealed class ChillModeScheduler : IDisposable
{
    private readonly AppSettings _settings;
    private readonly IPowerModeNotifier _powerEvents;
    private readonly Func<Task> _refreshMonitors;
    private readonly Func<Preset, Task> _applyPreset;
    private readonly Func<Task>? _beforeResume;
    private readonly Func<Task>? _afterResume;
    private readonly ILocalLog _log;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the most recently queued run. Each new run awaits it, which serializes the runs. It is
    /// read and replaced only under _gate.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    private bool _disposed;

    public ChillModeScheduler(
        AppSettings settings,
        IPowerModeNotifier powerEvents,
        Func<Task> refreshMonitors,
        Func<Preset, Task> applyPreset,
        ILocalLog log,
        Func<Task>? beforeResume = null,
        Func<Task>? afterResume = null)
    {
        _settings = settings;
        _powerEvents = powerEvents;
        _refreshMonitors = refreshMonitors;
        _applyPreset = applyPreset;
        _log = log;
        _beforeResume = beforeResume;
        _afterResume = afterResume;
        _powerEvents.SubscribePowerMode(OnPowerModeChanged);
        _powerEvents.Start();
    }

    private void OnPowerModeChanged(PowerModes mode)
    {
        // Suspend and other power modes are ignored, and so are events that arrive after Dispose.
        if (_disposed || mode != PowerModes.Resume)
            return;

        // The lock makes reading and replacing _tail one step. Without it, two concurrent events
        // could both chain onto the same predecessor and run side by side.
        lock (_gate)
            _tail = Enqueue(_tail);
    }

    private async Task Enqueue(Task previous)
    {
        try
        {
            await previous.ConfigureAwait(false);
        }
        catch
        {
            // A failed resume action must not prevent monitor restoration.
        }

        // Disposal checkpoints here and below skip the remaining steps. A step that is already
        // awaiting is not cancelled.
        if (_disposed)
            return;

        try
        {
            // The before-step is awaited without RunCallbackAsync, so if it throws, the refresh
            // and apply are skipped and the outer catch logs "Resume action failed."
            if (_beforeResume != null)
                await _beforeResume().ConfigureAwait(false);

            // The refresh runs before the preset lookup, so the preset is applied to the current
            // monitor list.
            await _refreshMonitors().ConfigureAwait(false);
            if (_disposed)
                return;

            // This inner try keeps a failed preset apply from skipping the after-step. An
            // OperationCanceledException is swallowed without being logged.
            try
            {
                var automation = AutomationSettings.FindEnabledAutomation<ResumeAutomationTrigger>(_settings);
                // If there is no enabled automation or its PresetId is null, nothing is applied
                // and nothing is logged.
                if (automation?.PresetId is Guid presetId)
                {
                    var preset = _settings.Presets.FirstOrDefault(candidate => candidate.Id == presetId);
                    if (preset is null)
                    {
                        _log.Information("ResumeAutomationRestoration", $"Resume target preset {presetId} was not found.");
                    }
                    else
                    {
                        _log.Information("ResumeAutomationRestoration", "Applying resume target preset " + preset.Name + ".");
                        await _applyPreset(preset).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.Error("ResumeAutomationRestoration", "Resume target apply failed.", ex);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Error("ResumeAutomationRestoration", "Resume action failed.", ex);
        }
        finally
        {
            // A failure in the after-step is logged as "Resume after action failed." by
            // RunCallbackAsync and does not escape.
            if (!_disposed)
                await RunCallbackAsync(_afterResume, "after").ConfigureAwait(false);
        }
    }

    private async Task RunCallbackAsync(Func<Task>? callback, string reason)
    {
        if (callback is null)
            return;

        try
        {
            await callback().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error("ResumeAutomationRestoration", $"Resume {reason} action failed.", ex);
        }
    }

    /// <summary>
    /// Because each run awaits its predecessor, awaiting this task waits for every run queued so
    /// far.
    /// </summary>
    internal Task PendingResume
    {
        get
        {
            lock (_gate)
                return _tail;
        }
    }

    public void Dispose()
    {
        // A second call does nothing. Runs that are already queued see the flag at their next
        // checkpoint and return.
        if (_disposed)
            return;
        _disposed = true;
        _powerEvents.UnsubscribePowerMode(OnPowerModeChanged);
        _powerEvents.Dispose();
    }
}
