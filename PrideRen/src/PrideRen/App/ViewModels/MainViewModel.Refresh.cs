/*
 * Drives the main panel's asynchronous refresh and write paths: monitor detection, Windows display
 * topology loading, brightness restore, update installation, primary-display switching and focus
 * brightness. Monitor refresh is serialized by refreshGate and delegates its steps to a
 * SnapshotPipeline helper run through TryRunTracked, where a false return from a step is turned
 * into cancellation. A refresh may then load the topology inventory and, when usable, chain a
 * pending refresh. Each refresh that returns reports its result together with a generation number.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.App.SystemServices;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

// The main control panel UI aggregates several related state-machines and is split with partial classes.
public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Fetches the inventory for the current topology profiles and hands it to the
    /// TopologyRefresher step; null is returned when that step reports false or a non-cancellation
    /// error occurs.
    /// </summary>
    private async Task<WindowsDisplayTopologyInventory?> LoadTopologyInventoryAsync(CancellationToken cancellationToken)
    {
        var context = new TopologyRefresher { Owner = this };
        try
        {
            context.Inventory = await windowsTopologyService.GetInventoryAsync(GetTopologyProfiles(), cancellationToken);
            if (!TryRunTracked(context.RefreshTopology))
            {
                return null;
            }

            return context.Inventory;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so RefreshMonitorsGuarded can tell shutdown
            // cancellation from other cancellation.
            throw;
        }
        catch (Exception ex)
        {
            // During shutdown the error is dropped without touching monitor or topology state.
            if (IsShuttingDown())
            {
                return null;
            }

            // On failure every monitor is marked as having no Windows topology and the inactive
            // display list is emptied, so no stale topology stays on screen.
            isPresetApplying = false;
            foreach (var monitor in Monitors)
            {
                monitor.SetWindowsTopologyAvailability(WindowsDisplayTopologyAvailability.Unavailable);
            }

            InactiveWindowsDisplays.Clear();
            Raise(Resources.UiStrings.aVN());
            localLog.Error(Resources.UiStrings.arh(), Resources.UiStrings.avk(), ex);
            return null;
        }
    }

    /// <summary>
    /// The result stays Failed unless the pipeline reaches the snapshot count check; Empty means
    /// detection returned no monitors.
    /// </summary>
    private partial async Task<MonitorRefreshCompletion> RefreshMonitorsGuarded(
        bool suppressBusy,
        MonitorDetectionMode detectionMode,
        CancellationToken cancellationToken,
        bool forceRefresh)
    {
        var pipeline = new SnapshotPipeline { Owner = this };
        // The gate is released only in the finally block below, so every path after this await
        // must reach it.
        await refreshGate.WaitAsync(cancellationToken);
        // The generation is taken after the gate is acquired, so queued refreshes get increasing
        // numbers; a counter at 4 gives this refresh 5 and the next one 6.
        var generation = ++lastRefreshTicks;
        IsDetecting = true;
        if (!suppressBusy)
        {
            IsBusy = true;
            SetStatus(AppLocalization.Localizer.Get(Resources.UiStrings.IM()), false, false);
        }

        var result = MonitorRefreshResult.Failed;
        try
        {
            try
            {
                // Existing monitors are indexed case-insensitively before detection; a duplicate
                // key makes ToDictionary throw, which lands in the general catch.
                pipeline.OrderByStableId = Monitors.ToDictionary(
                    DelegateCache.DelegateFactory.MonitorOrderKey,
                    DelegateCache.DelegateFactory.MonitorOrderValue,
                    StringComparer.OrdinalIgnoreCase);
                var snapshots = await monitorDiscoveryService.DetectAsync(detectionMode, cancellationToken);
                // Shutdown is checked right after the awaited detection, before any monitor state
                // changes.
                ThrowIfShuttingDown(cancellationToken);
                pipeline.SnapshotsById = Monitors.ToDictionary(
                    DelegateCache.DelegateFactory.MonitorSnapshotKey,
                    DelegateCache.DelegateFactory.MonitorSnapshotValue,
                    StringComparer.OrdinalIgnoreCase);
                // Each detected snapshot is stabilized against the dictionaries built above before
                // the array is applied.
                pipeline.SnapshotArray = snapshots.Select(pipeline.StabilizeSnapshot).ToArray();
                if (!TryRunTracked(pipeline.ApplyStabilized))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // ResultTask starts completed so the await below returns at once when StartFetch
                // does not replace it.
                pipeline.ResultTask = Task.CompletedTask;
                if (!TryRunTracked(pipeline.StartFetch))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                await pipeline.ResultTask;
                if (!TryRunTracked(pipeline.UpdateHashSet))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // The result is fixed before the later steps, so an error caught by the general
                // catch after this point still reports Empty or Usable.
                result = pipeline.SnapshotArray.Length == 0 ? MonitorRefreshResult.Empty : MonitorRefreshResult.Usable;
                // Snapshots are applied here only on a full refresh that shows busy state.
                if (!suppressBusy && detectionMode == MonitorDetectionMode.Full && !TryRunTracked(pipeline.ApplySnapshots))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // PostTask likewise starts completed for the case where no snapshot callback is
                // registered.
                pipeline.PostTask = Task.CompletedTask;
                if (onSnapshotsUpdated != null && !TryRunTracked(pipeline.StartSnapshotRun))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                await pipeline.PostTask;
                // Topology loading is skipped only while a preset is applying during a non-full,
                // unforced refresh; its null result is ignored because errors are handled inside.
                if (!isPresetApplying || detectionMode == MonitorDetectionMode.Full || forceRefresh)
                {
                    await LoadTopologyInventoryAsync(cancellationToken);
                }

                ThrowIfShuttingDown(cancellationToken);
                if (!suppressBusy)
                {
                    SetStatus(
                        pipeline.SnapshotArray.Length == 0
                            ? AppLocalization.Localizer.Get(Resources.UiStrings.Im())
                            : AppLocalization.Localizer.Get(Resources.UiStrings.In(), pipeline.SnapshotArray.Length),
                        true,
                        false);
                }
            }
            catch (OperationCanceledException) when (IsShuttingDown())
            {
                // Cancellation during shutdown is reported as a Failed completion instead of being
                // thrown.
                result = MonitorRefreshResult.Failed;
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation propagates; the finally still releases the gate, but no
                // completion is raised.
                throw;
            }
            catch (Exception ex)
            {
                // Other errors are logged and shown as the status text, and result keeps whatever
                // value it already had.
                localLog.Error(Resources.UiStrings.arE(), Resources.UiStrings.avL(), ex);
                SetStatus(ex.Message, true, false);
            }
        }
        finally
        {
            IsDetecting = false;
            if (!suppressBusy)
            {
                IsBusy = false;
            }

            refreshGate.Release();
        }

        // This runs after the gate is released and only for a usable result when the brightness
        // service exists.
        if (result == MonitorRefreshResult.Usable && chillBrightnessService is not null && !IsShuttingDown())
        {
            ChainPendingRefresh();
        }

        var completion = new MonitorRefreshCompletion(result, generation);
        RaiseRefreshCompleted(completion);
        return completion;
    }

    /// <summary>
    /// If the writer's profile step reports false, RefreshTask is not awaited.
    /// </summary>
    private async Task SetMonitorBrightnessAsync(string monitorId, uint brightness)
    {
        var writer = new BrightnessRestoreWriter
        {
            Owner = this,
            StableId = monitorId,
            Brightness = brightness,
            RefreshTask = Task.CompletedTask,
        };
        if (!TryRunTracked(writer.ApplyBrightnessToProfile))
        {
            return;
        }

        await writer.RefreshTask;
    }

    private partial async Task ApplyUpdateAsync()
    {
        // With no update there is nothing to do; when auto-install is not allowed the update page
        // opens instead.
        if (availableUpdate is null)
        {
            return;
        }

        if (!CanAutoInstallUpdate)
        {
            OpenUpdatePage();
            return;
        }

        // Progress<T> posts callbacks to the synchronization context captured here, so
        // OnUpdateInstallProgress runs on the creating thread's context.
        var progress = new Progress<UpdateInstallProgress>(OnUpdateInstallProgress);
        try
        {
            updateErrorMessage = null;
            Raise(Resources.UiStrings.ara());
            Raise(Resources.UiStrings.arB());
            // CancellationToken.None means the install cannot be cancelled from this method.
            await updateInstallService.InstallAsync(availableUpdate, progress, localLog, PrepareForUpdateInstall, CancellationToken.None);
            onUpdateChanged?.Invoke();
        }
        catch (UpdateInstallException ex)
        {
            // Only UpdateInstallException is handled; the phase and message are set before the
            // notifications so bindings read the failed state.
            updatePhase = UpdatePhase.Failed;
            updateErrorMessage = ex.Message;
            Raise(Resources.UiStrings.aRz());
            Raise(Resources.UiStrings.arA());
            Raise(Resources.UiStrings.ara());
            Raise(Resources.UiStrings.arB());
            UpdateActionCommand.RaiseCanExecuteChanged();
            localLog.Error(Resources.UiStrings.arb(), Resources.UiStrings.avl(), ex);
        }
    }

    public partial async Task SetPrimaryDisplayAsync(MonitorItemViewModel monitor)
    {
        // A monitor that is already primary only gets a status message, without entering busy
        // state.
        if (monitor.IsPrimary)
        {
            SetStatus(AppLocalization.Localizer.Get(Resources.UiStrings.Ip()), true, false);
            return;
        }

        IsBusy = true;
        SetStatus(AppLocalization.Localizer.Get(Resources.UiStrings.Iq(), new object[] { monitor.Name }), false, false);
        try
        {
            // The service receives the target snapshot together with the snapshots of every listed
            // monitor.
            var result = await primaryDisplayService.SetPrimaryAsync(
                monitor.Snapshot,
                Monitors.Select(DelegateCache.DelegateFactory.MonitorSnapshotForPrimary).ToArray(),
                CancellationToken.None);
            SetStatus(result.Message, true, false);
            if (!result.IsSuccess)
            {
                localLog.Error(Resources.UiStrings.RK(), result.Message, result.Exception);
            }
            else if (result.WasApplied)
            {
                // Only an applied change records the monitor id, pushes lastRefreshedAt eight
                // seconds ahead and updates the active monitor.
                lastPresetKey = monitor.Id;
                lastRefreshedAt = DateTimeOffset.UtcNow.AddSeconds(8);
                UpdateActiveMonitor(monitor.Id);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyFocusBrightnessAsync(string targetId)
    {
        var matcher = new ActiveBrightnessIdMatcher { MonitorId = targetId, Owner = this };
        // Skips when focus mode is off, a focus write is in progress, or the target is already the
        // focused monitor, compared case-insensitively.
        if (!isFocusActive || isFocusWriting || string.Equals(focusedMonitorId, matcher.MonitorId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var target = Monitors.FirstOrDefault(matcher.IsActiveMonitorWithId);
        if (target is null)
        {
            return;
        }

        var previousTarget = !string.IsNullOrWhiteSpace(focusedMonitorId)
            ? Monitors.FirstOrDefault(matcher.MatchesFocusedMonitor)
            : null;
        // The flag is set before the first await and cleared in finally, so a second call arriving
        // mid-write returns early.
        isFocusWriting = true;
        try
        {
            // The focus limit is capped at 100, so a setting of 150 becomes 100.
            var focusLimit = Math.Min(Settings.FocusBrightnessPercent, 100u);
            using (WriteOriginContext.Push(WriteOrigin.User))
            {
                // The target's saved brightness is written back only when it differs from its
                // current rounded value; current 42.6 rounds to 43, so a saved 70 is written.
                if (brightnessByMonitor.TryGetValue(target.Id, out var brightness)
                    && (uint)Math.Clamp(Math.Round(target.Brightness), 0d, 100d) != brightness)
                {
                    var result = await monitorControlService.SetBrightnessAsync(target.Id, brightness, CancellationToken.None);
                    if (result.WasApplied)
                    {
                        target.ForceBrightnessValue(brightness);
                    }
                }

                // The previous monitor's current level is saved, then lowered to the limit only if
                // above it: current 80 with limit 30 writes 30, while current 20 is left alone.
                if (previousTarget is not null && previousTarget.SupportsBrightness && previousTarget.IsPowerOn)
                {
                    var current = (uint)Math.Clamp(Math.Round(previousTarget.Brightness), 0d, 100d);
                    brightnessByMonitor[previousTarget.Id] = current;
                    var restoreBrightness = Math.Min(current, focusLimit);
                    if (restoreBrightness < current)
                    {
                        var result = await monitorControlService.SetBrightnessAsync(previousTarget.Id, restoreBrightness, CancellationToken.None);
                        if (result.WasApplied)
                        {
                            previousTarget.ForceBrightnessValue(restoreBrightness);
                        }
                    }
                }
            }

            // Focus moves to the target even if none of the writes above was applied.
            focusedMonitorId = target.Id;
            focusedMonitorName = target.Name;
        }
        finally
        {
            isFocusWriting = false;
            RaiseFocusStateChanged();
        }
    }
}
