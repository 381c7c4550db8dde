/*
 * Applies brightness to monitors, steps brightness through a preset transition, waits for a
 * topology refresh to reflect monitors being enabled or disabled, notifies preset-applied
 * handlers, dismisses an offered update and clears the status text after a delay. These methods
 * share the view model's Monitors collection, Settings, persistSettingsCallback and localLog, and
 * several of them report progress through SetStatus.
 */
using Adapters;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Applies one brightness value to every eligible monitor, stores the
    /// value on the matching profiles and reports how many monitors took it.
    /// </summary>
    public async Task SetBrightnessAsync(uint brightness)
    {
        // Only enabled monitors are targeted. If none are enabled, both counts are zero and the
        // status uses the fully-applied format with a count of 0.
        var targets = Monitors.Where(monitor => monitor.IsEnabled).ToArray();
        // All monitor writes run concurrently. Each result is paired with its monitor so that
        // failures can be reported by name afterwards.
        var results = await Task.WhenAll(targets
            .Select(async monitor => (Monitor: monitor, Result: await SetMonitorBrightnessAsync(monitor.Id, brightness)))
            .ToArray());

        var succeeded = results
            .Where(entry => entry.Result.Status == MonitorOperationStatus.Success)
            .ToArray();
        foreach (var entry in succeeded)
        {
            // Only monitors that succeeded update their in-memory brightness. A monitor without a
            // matching settings profile (looked up by Id) is simply skipped.
            entry.Monitor.UpdateBrightnessFromDevice(brightness);
            var profile = Settings.Monitors.FirstOrDefault(candidate => candidate.Id == entry.Monitor.Id);
            if (profile != null)
                profile.LastKnownBrightness = brightness;
        }

        // Settings are persisted once for the whole batch, and only if at least one monitor
        // accepted the value.
        if (succeeded.Length != 0 && persistSettingsCallback != null)
            await persistSettingsCallback();

        // Each failed monitor is logged separately, with its name joined to the result message and
        // any exception.
        foreach (var failure in results.Where(entry => entry.Result.Status != MonitorOperationStatus.Success))
        {
            localLog.Error(
                StringTable.LoadString3948(),
                string.Concat(failure.Monitor.Name, StringTable.LoadString3864(), failure.Result.Message),
                failure.Result.Exception);
        }

        // For example, 2 successes out of 3 targets selects the partial format with the arguments
        // 2 and 3. A full success instead reports the brightness value and the success count.
        SetStatus(
            succeeded.Length == targets.Length
                ? Localizer.TranslateFormat(StringTable.LoadBrightnessAppliedFormat(), brightness, succeeded.Length)
                : Localizer.TranslateFormat(StringTable.LoadBrightnessPartiallyAppliedFormat(), succeeded.Length, targets.Length),
            true);
    }

    private async Task ClearStatusAfterDelayAsync(int version)
    {
        await Task.Delay(TimeSpan.FromSeconds(7));
        // The status is cleared only if pendingOperationCount still equals the version captured by
        // the caller. If another operation changed the counter during the 7 seconds, the newer
        // status is kept.
        if (version != Volatile.Read(ref pendingOperationCount))
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on the dispatcher thread, the status is
        // set directly. Otherwise the assignment is marshalled to the dispatcher.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            Status = string.Empty;
            return;
        }

        await dispatcher.InvokeAsync(() => Status = string.Empty);
    }

    private async Task<PresetApplicationResult> RaisePresetAppliedAsync(Task<ApplyPresetOutcome> outcomeTask, object requestToken)
    {
        var outcome = await outcomeTask;
        // Outcomes belonging to a superseded request return their result without notifying anyone.
        if (outcome.RequestToken != requestToken)
            return outcome.Result;

        var notification = outcome.Notification;
        if (notification == null)
            return outcome.Result;

        // Walking the invocation list lets each handler be awaited in turn, so one throwing
        // handler is logged without stopping the rest. Entries that are not of the expected
        // delegate type are skipped.
        var handlers = presetAppliedCallback?.GetInvocationList();
        if (handlers == null)
            return outcome.Result;

        for (var handlerIndex = 0; handlerIndex < handlers.Length; handlerIndex++)
        {
            if (handlers[handlerIndex] is not Func<PresetAppliedNotification, Task> handler)
                continue;

            try
            {
                await handler(notification);
            }
            catch (Exception ex)
            {
                localLog.Error(StringTable.LoadPresetAppliedLogSource(), StringTable.LoadString3949(), ex);
            }
        }

        return outcome.Result;
    }

    /// <summary>
    /// Waits until a refreshed topology newer than <paramref name="generation"/>
    /// reflects the requested state of every expected monitor.
    /// </summary>
    private async Task<MonitorOperationResult?> SetMonitorsEnabledAsync(
        IReadOnlyCollection<string> expectedSerials,
        bool enabled,
        long generation,
        CancellationToken cancellationToken)
    {
        // The linked source ends polling on either caller cancellation or the convergence timeout.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(topologyConvergenceTimeout);
        try
        {
            while (true)
            {
                var completion = await RefreshMonitorsCoreAsync(true, MonitorDetectionMode.Full, timeoutSource.Token);
                // When enabling, every expected serial must appear in Monitors; when disabling,
                // every one must be absent. An empty serial collection passes as soon as a newer,
                // usable refresh arrives.
                if (completion.Generation > generation
                    && completion.Result == MonitorRefreshResult.Usable
                    && expectedSerials.All(serial => Monitors.Any(monitor => monitor.SerialNumber == serial) == enabled))
                {
                    UpdateDisabledMonitors(expectedSerials, enabled);
                    return null;
                }

                // Polls again after 250 ms until convergence or cancellation.
                await topologyDelayFunc(TimeSpan.FromMilliseconds(250), timeoutSource.Token);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout is turned into a TimedOut result. Caller cancellation propagates
            // because of the exception filter.
            return new MonitorOperationResult(
                StringTable.LoadString3950(),
                MonitorOperationStatus.TimedOut,
                enabled ? StringTable.LoadString3952() : StringTable.LoadString3951(),
                null);
        }
    }

    private async Task DismissUpdateAsync()
    {
        if (availableUpdate == null)
            return;

        // The skipped version is recorded before the offered update is cleared.
        Settings.SkippedUpdateVersion = availableUpdate.Version;
        SetAvailableUpdate(null);
        if (persistSettingsCallback != null)
            await persistSettingsCallback();
    }

    private async Task<MonitorOperationResult> RunBrightnessRamp(
        string monitorName,
        uint fromBrightness,
        uint toBrightness,
        PresetTransition transition,
        Func<uint, CancellationToken, Task<MonitorOperationResult>> applyBrightness,
        CancellationToken cancellationToken)
    {
        var steps = BuildBrightnessSteps(fromBrightness, toBrightness);
        if (steps.Count == 0)
            return new MonitorOperationResult(monitorName, MonitorOperationStatus.NoChange, StringTable.LoadString3953(), null);

        // The transition duration is split evenly across the steps; for example, 1 second over 10
        // steps gives a 100 ms wait before each step. A zero duration means no waits.
        var stepDelay = TimeSpan.FromTicks(GetTransitionDuration(transition).Ticks / steps.Count);
        MonitorOperationResult? lastResult = null;
        foreach (var step in steps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (stepDelay > TimeSpan.Zero)
                await stateLayerDelayFunc(stepDelay, cancellationToken);

            lastResult = await applyBrightness(step, cancellationToken);
            // The ramp stops at the first step that does not succeed and returns that step's
            // result.
            if (lastResult.Status != MonitorOperationStatus.Success)
                return lastResult;
        }

        return lastResult ?? new MonitorOperationResult(monitorName, MonitorOperationStatus.Unknown, StringTable.LoadString3954(), null);
    }
}
