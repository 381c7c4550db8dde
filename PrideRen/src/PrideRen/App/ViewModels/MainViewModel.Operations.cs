/*
 * Carries out the main view model's write operations and their follow-up work. It applies a preset
 * under a write-origin scope, pushes one brightness value to every capable monitor, and clears the
 * status after a delay. It also notifies preset-applied subscribers, polls monitor refresh until
 * the expected IDs appear, and turns off the chill brightness layer. Per-call state goes into
 * small context objects, whose methods serve as the delegates handed to LINQ, the dispatcher and
 * the services. The methods share view-model fields such as overlayRevision, chillActive,
 * isTopologyDirty and pendingKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Desktop;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    private async Task<PresetApplyOutcome> ApplyPresetWithOriginAsync(
        Preset preset,
        WriteOrigin origin,
        object payload,
        SerialTaskQueue.WorkToken workToken)
    {
        // When there is no chill service, the null-conditional yields null, and a using on null
        // disposes nothing, so the apply runs without write authorization.
        using (chillBrightnessService?.EnterCoordinatorWriteAuthorization(false))
        using (WriteOriginContext.Push(origin))
        {
            var outcome = await ApplyPresetCoreAsync(preset, origin, payload, workToken);
            // Only user-initiated applies are remembered as the last applied preset; other origins
            // leave that record untouched.
            if (origin == WriteOrigin.User)
            {
                RememberAppliedPreset(preset, outcome.Result);
            }

            return outcome;
        }
    }

    private async Task ApplyBrightnessToAllMonitorsAsync(uint brightness)
    {
        var context = new MonitorBatchContext
        {
            Owner = this,
            Brightness = brightness,
        };

        // targets.Length counts only monitors that pass HasBrightnessSupport, and it is the
        // denominator in the status message below.
        var targets = Monitors
            .Where(DelegateCache.DelegateFactory.HasBrightnessSupport)
            .Select(context.PairWithBrightness)
            .ToArray();

        // All writes run concurrently, and Task.WhenAll returns the results in the same order as
        // targets.
        var results = await Task.WhenAll(targets.Select(context.ApplyBrightnessAsync).ToArray());
        // Entries keeps the results the PairLayerId filter accepts. For example, with 3 targets
        // and 2 entries the status reports a partial apply of 2 of 3.
        context.Entries = results.Where(DelegateCache.DelegateFactory.PairLayerId).ToArray();
        // PendingTask is reset first, so the await below completes at once if
        // ApplyBrightnessResults does not replace it.
        context.PendingTask = Task.CompletedTask;
        // If the tracked run is refused, the method returns before logging failures or setting any
        // status.
        if (!TryRunTracked(context.ApplyBrightnessResults))
        {
            return;
        }

        await context.PendingTask;

        foreach (var (monitor, _, result) in results.Where(DelegateCache.DelegateFactory.ItemApplyFailed))
        {
            localLog.Error(
                UiStrings.BrightnessLogSource(),
                monitor.Name + UiStrings.NameMessageSeparator() + result.Message,
                result.Exception);
        }

        SetStatus(
            context.Entries.Length == targets.Length
                ? Settings.RelativeBrightnessSync
                    ? Localizer.Format(UiStrings.RelativeBrightnessApplied(), context.Entries.Length)
                    : Localizer.Format(UiStrings.BrightnessApplied(), context.Brightness, context.Entries.Length)
                : Localizer.Format(UiStrings.BrightnessPartiallyApplied(), context.Entries.Length, targets.Length),
            true,
            false);
    }

    /// <summary>
    /// A clear is dropped when overlayRevision no longer equals the generation the caller captured.
    /// This keeps a newer status from being wiped.
    /// </summary>
    private async Task ClearStatusAfterDelayAsync(int generation, TimeSpan delay)
    {
        var context = new StatusClearContext
        {
            version = generation,
            Owner = this,
        };

        await Task.Delay(delay);
        if (context.version != Volatile.Read(ref overlayRevision))
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the fields are cleared
        // directly. Otherwise ClearStatusIfCurrent is marshalled through InvokeAsync.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Status = string.Empty;
            IsStatusError = false;
            return;
        }

        await dispatcher.InvokeAsync(context.ClearStatusIfCurrent);
    }

    private async Task<PresetApplicationResult> NotifyPresetAppliedAsync(
        Task<PresetApplyOutcome> writeTask,
        object requestToken)
    {
        var outcome = await writeTask;
        // The != on object is a reference comparison. A result for a different request returns
        // without notifying anyone.
        if (outcome.RequestToken != requestToken)
        {
            return outcome.Result;
        }

        var notification = outcome.Notification;
        if (notification is null)
        {
            return outcome.Result;
        }

        // Handlers are awaited one at a time in subscription order. Delegates of another signature
        // are skipped, and one handler's exception is logged without stopping the rest.
        var handlers = presetAppliedHandler?.GetInvocationList();
        if (handlers is null)
        {
            return outcome.Result;
        }

        foreach (var handler in handlers)
        {
            if (handler is not Func<PresetAppliedNotification, Task> callback)
            {
                continue;
            }

            try
            {
                await callback(notification);
            }
            catch (Exception ex)
            {
                localLog.Error(UiStrings.PresetLogSource(), UiStrings.PresetAppliedHandlerFailed(), ex);
            }
        }

        return outcome.Result;
    }

    /// <summary>
    /// Returns null on success, a Failed result during shutdown, or a TimedOut result once
    /// refreshInterval elapses. Cancellation by the caller still propagates, because the catch
    /// filter excludes it.
    /// </summary>
    private async Task<MonitorOperationResult?> WaitForRefreshedMonitorsAsync(
        IReadOnlyCollection<string> monitorIds,
        long generation,
        MonitorDetectionMode detectionMode,
        bool verbose,
        CancellationToken cancellationToken)
    {
        var matcher = new MonitorIdMatcher
        {
            Owner = this,
            Expected = verbose,
        };

        // The linked source lets both the caller's token and the timeout stop the refresh and the
        // retry wait.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedSource.CancelAfter(refreshInterval);
        var retryDelay = detectionMode == MonitorDetectionMode.Fast
            ? TimeSpan.FromMilliseconds(120)
            : TimeSpan.FromMilliseconds(250);

        try
        {
            while (true)
            {
                var completion = await RefreshMonitorsInternal(true, detectionMode, linkedSource.Token, false);
                // Success needs a refresh newer than the given generation, a Usable result, and
                // every requested ID matched.
                if (completion.Generation > generation &&
                    completion.Result == MonitorRefreshResult.Usable &&
                    monitorIds.All(matcher.MatchesMonitorId))
                {
                    if (IsShuttingDown())
                    {
                        return new MonitorOperationResult(
                            UiStrings.MonitorRefreshOperation(),
                            MonitorOperationStatus.Failed,
                            UiStrings.MonitorRefreshStoppedForShutdown(),
                            null);
                    }

                    ConfirmMonitorsRefreshed(monitorIds, verbose);
                    return null;
                }

                // Between attempts the loop waits 120 ms in Fast detection mode and 250 ms
                // otherwise.
                await retryDelayAsync(retryDelay, linkedSource.Token);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new MonitorOperationResult(
                UiStrings.MonitorRefreshOperation(),
                MonitorOperationStatus.TimedOut,
                verbose ? UiStrings.MonitorRefreshTimedOutDetailed() : UiStrings.MonitorRefreshTimedOut(),
                null);
        }
    }

    private async Task DeactivateChillModeAsync()
    {
        // Does nothing when there is no chill service or chill is not active.
        if (chillBrightnessService is null || !chillActive)
        {
            return;
        }

        try
        {
            // The topology is marked dirty before deactivating. It stays dirty if the call throws
            // or the layer remains active.
            isTopologyDirty = true;
            var result = await RunChillLayerDeactivationAsync(false, default);
            // chillActive is re-read from the service, since deactivation may leave the layer
            // active. Only a real deactivation clears the dirty flag and pendingKeys.
            chillActive = chillBrightnessService.IsActive;
            if (!chillActive)
            {
                isTopologyDirty = false;
                pendingKeys.Clear();
            }

            UpdateChillIndicators();
            ApplyChillBrightnessResult(result, false, lastBrightnessValue);
        }
        catch (Exception ex)
        {
            // Failures surface as an error status and a log entry instead of propagating.
            SetStatus(ex.Message, true, false);
            localLog.Error(UiStrings.ChillLogSource(), UiStrings.ChillDeactivationFailed(), ex);
        }
    }

    private async Task<ChillBrightnessChangeResult> RunChillLayerDeactivationAsync(
        bool forShutdown,
        CancellationToken cancellationToken)
    {
        // Throws InvalidOperationException when no state layer coordinator is set.
        var context = new ChillBrightnessCoordinator
        {
            Owner = this,
            cancellationToken = cancellationToken,
            coordinator = stateLayerCoordinator
                ?? throw new InvalidOperationException(UiStrings.StateLayerCoordinatorMissing()),
        };

        Func<Task<ChillBrightnessChangeResult>> change = context.ChangeWithDelegateAsync;
        // Shutdown uses BeginShutdownAndDeactivateAsync with the HasPendingOutputs check. The
        // normal path uses DeactivateLayerAsync with HasPendingCoordinatorChanges, and both
        // receive the same change delegate.
        if (forShutdown)
        {
            return await chillBrightnessService.BeginShutdownAndDeactivateAsync(
                change,
                context.HasPendingOutputs,
                context.cancellationToken);
        }

        return await chillBrightnessService.DeactivateLayerAsync(
            change,
            context.HasPendingCoordinatorChanges,
            context.cancellationToken);
    }
}
