/*
 * Handles two brightness modes for the main view model. Focus mode dims every adjustable monitor
 * except one to a configured ceiling and remembers their earlier levels. Chill mode pushes slider
 * values into per-monitor state layers through a coordinator. ApplySliderBrightnessAsync merges
 * rapid slider values into one running loop and hands each value to the chill service, with
 * SetChillLayerBrightnessAsync as the operation to run. Fields such as isFocusWriting,
 * isRefreshing, pendingBrightnessValue and monitorStateByKey carry state between these calls.
 */
using App.Desktop;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    public async Task ApplyFocusBrightnessAsync(string? requestedMonitorId, bool isForced)
    {
        var candidates = Monitors.Where(DelegateCache.DelegateFactory.IsAdjustableWhilePowered).ToArray();
        // With fewer than two adjustable monitors there is nothing to dim relative to a focused
        // one.
        if (candidates.Length < 2)
            return;

        // An explicit id wins over the cursor's monitor; an unknown or blank id falls back to the
        // primary display, then to the first candidate.
        var focusId = requestedMonitorId ?? cursorMonitorIdProvider?.Invoke();
        var focusMonitor = (!string.IsNullOrWhiteSpace(focusId)
                ? candidates.FirstOrDefault(monitor => string.Equals(monitor.Id, focusId, StringComparison.OrdinalIgnoreCase))
                : null)
            ?? candidates.FirstOrDefault(DelegateCache.DelegateFactory.IsPrimaryItem)
            ?? candidates[0];
        var otherMonitors = candidates.Where(monitor => monitor != focusMonitor).ToArray();
        if (otherMonitors.Length == 0)
            return;

        // The writing flag is raised before any await, and the finally block clears it on every
        // exit path, including the early return for already-dimmed displays.
        isFocusWriting = true;
        RaiseFocusStateChanged();
        try
        {
            // The setting is capped at 100, so a configured 150 behaves as 100.
            var ceiling = Math.Min(Settings.FocusBrightnessPercent, 100u);
            // Each level is rounded before comparing, so a monitor at 29.6 counts as 30 and is
            // already dimmed under a ceiling of 30.
            if (candidates.All(monitor => (uint)Math.Clamp(Math.Round(monitor.Brightness), 0d, 100d) <= ceiling))
            {
                SetStatus(Localizer.Format(UiStrings.FocusBrightnessAlreadyDimmed(), ceiling), true, false);
                return;
            }

            var previousBrightness = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            // The focused monitor's level is stored even though it is never written, so the saved
            // set covers every candidate that took part.
            previousBrightness[focusMonitor.Id] = (uint)Math.Clamp(Math.Round(focusMonitor.Brightness), 0d, 100d);
            var appliedCount = 0;
            var unchangedCount = 0;
            var failureCount = 0;
            // Each write inside this scope is tagged as user-originated, and disposing the scope
            // ends the tagging.
            using (WriteOriginContext.Push(WriteOrigin.User))
            {
                foreach (var monitor in otherMonitors)
                {
                    var brightness = (uint)Math.Clamp(Math.Round(monitor.Brightness), 0d, 100d);
                    // A monitor at 80 with a ceiling of 30 is written as 30; one at 20 stays at 20
                    // and only counts as unchanged.
                    var dimmed = Math.Min(brightness, ceiling);
                    if (dimmed == brightness)
                    {
                        previousBrightness[monitor.Id] = brightness;
                        unchangedCount++;
                        continue;
                    }

                    var result = await monitorControlService.SetBrightnessAsync(monitor.Id, dimmed, CancellationToken.None);
                    // A result that is neither applied nor a failure is neither counted nor
                    // logged, and its previous level is not saved.
                    if (result.WasApplied)
                    {
                        previousBrightness[monitor.Id] = brightness;
                        // The dimmed value is forced into the view model so it matches the
                        // hardware without waiting for a refresh.
                        monitor.ForceBrightnessValue(dimmed);
                        appliedCount++;
                    }
                    else if (!result.IsSuccess)
                    {
                        failureCount++;
                        localLog.Error(
                            UiStrings.FocusBrightnessLogSource(),
                            monitor.Name + UiStrings.MessageSeparator() + result.Message,
                            result.Exception);
                    }
                }
            }

            // The focus state is committed if anything was written, or if nothing needed changing
            // and nothing failed. For example, one applied and one failed still commits, with a
            // warning flag and PartialSuccess.
            if (appliedCount > 0 || (unchangedCount > 0 && failureCount == 0))
            {
                // The saved levels replace any earlier set entirely rather than merging with it.
                brightnessByMonitor.Clear();
                foreach (var entry in previousBrightness)
                    brightnessByMonitor[entry.Key] = entry.Value;

                isFocusActive = true;
                isFocusForced = isForced;
                focusedMonitorId = focusMonitor.Id;
                focusedMonitorName = focusMonitor.Name;
                focusCandidateId = null;
                focusCandidateSince = null;
                IsBrightnessSyncEnabled = false;
                SetStatus(
                    Localizer.Format(UiStrings.FocusBrightnessApplied(), focusMonitor.Name, appliedCount, ceiling),
                    true,
                    failureCount > 0);
                RecordFocusBrightnessApplication(
                    true,
                    focusMonitor.Name,
                    ceiling,
                    failureCount == 0 ? PresetApplicationStatus.Success : PresetApplicationStatus.PartialSuccess);
                OnFocusBrightnessApplied();
            }
            else if (failureCount > 0)
            {
                // A failure with nothing applied is reported as an error and recorded as Failed.
                // The branch below is for writes that neither applied nor failed, which gets a
                // plain status and no record.
                SetStatus(Localizer.Format(UiStrings.FocusBrightnessNotApplied()), true, true);
                RecordFocusBrightnessApplication(false, focusMonitor.Name, ceiling, PresetApplicationStatus.Failed);
            }
            else
            {
                SetStatus(Localizer.Format(UiStrings.FocusBrightnessNotApplied()), true, false);
            }
        }
        finally
        {
            isFocusWriting = false;
            RaiseFocusStateChanged();
        }
    }

    /// <summary>
    /// Creates one chill state layer per adjustable target. It also swaps out that target's
    /// existing layer when force is set, and gathers per-monitor results.
    /// </summary>
    private async Task<ChillBrightnessChangeResult> SetChillLayerBrightnessAsync(
        IReadOnlyCollection<ChillBrightnessTarget> targets,
        uint percentage,
        bool force,
        CancellationToken cancellationToken)
    {
        var coordinator = stateLayerCoordinator
            ?? throw new InvalidOperationException(UiStrings.StateLayerCoordinatorUnavailable());
        // Snapshots are taken once, before any layer changes, and are shared by every activation
        // and deactivation in the loop.
        var snapshots = CaptureTargetSnapshots(targets);
        var results = new List<MonitorOperationResult>();
        foreach (var target in targets.Where(DelegateCache.DelegateFactory.CanAdjustBrightness))
        {
            cancellationToken.ThrowIfCancellationRequested();
            monitorStateByKey.TryGetValue(target.MonitorId, out var previousLayer);
            if (previousLayer != null && !force)
                continue;

            // The new layer takes the opposite priority to the one it replaces, so both can exist
            // until the old one is deactivated.
            var priority = previousLayer?.Priority == StateLayerPriority.ChillPrimary
                ? StateLayerPriority.ChillSecondary
                : StateLayerPriority.ChillPrimary;
            var layerId = Guid.NewGuid();
            var preset = new Preset
            {
                Name = UiStrings.ChillLayerName(),
                Assignments = new List<PresetAssignment>(1)
                {
                    new BrightnessAssignment
                    {
                        // Each preset addresses only this monitor, with the percentage capped at
                        // 100.
                        Target = new DisplaysTarget { DisplayIds = new[] { target.MonitorId } },
                        Percentage = Math.Min(percentage, 100u),
                        Transition = PresetTransition.Instant
                    }
                }
            };

            var activation = await coordinator.ActivateAsync(
                layerId,
                priority,
                StateLayerTopologyRetention.Retain,
                preset,
                snapshots,
                cancellationToken);
            var keyResult = activation.Keys.FirstOrDefault(
                key => string.Equals(key.Key.DisplayId, target.MonitorId, StringComparison.OrdinalIgnoreCase));
            var layer = coordinator.GetLayer(layerId);
            // If the new layer holds no active key, it is removed and monitorStateByKey is left
            // alone, so any previous layer stays current.
            if (layer == null || !layer.Keys.Any(DelegateCache.DelegateFactory.IsKeyActive))
            {
                await coordinator.DeactivateAsync(layerId, cancellationToken);
                results.Add(CreateOperationResult(
                    target.MonitorId,
                    keyResult?.ApplyStatus ?? StateLayerApplyStatus.NotApplied,
                    keyResult?.Message));
                continue;
            }

            // The new layer is recorded before the old one is deactivated.
            monitorStateByKey[target.MonitorId] = new ActiveLayer(layerId, priority);
            if (keyResult?.ApplyStatus == StateLayerApplyStatus.Applied)
            {
                RecordChillBrightnessResult(
                    new ChillBrightnessChangeResult([
                        new MonitorOperationResult(
                            target.MonitorId,
                            MonitorOperationStatus.Success,
                            keyResult.Message ?? UiStrings.ChillBrightnessApplied(),
                            null)]),
                    Math.Min(percentage, 100u),
                    null);
            }

            results.Add(CreateOperationResult(
                target.MonitorId,
                keyResult?.ApplyStatus ?? StateLayerApplyStatus.NotApplied,
                keyResult?.Message));
            if (previousLayer == null)
                continue;

            // Restores that fail leave the old layer in place rather than dropping it.
            var deactivation = await coordinator.DeactivateRetainingFailedRestoresAsync(
                previousLayer.LayerId,
                snapshots,
                cancellationToken);
            ApplyDeactivationResult(deactivation);
            results.AddRange(GetDeactivationResults(deactivation));
            // If the old layer survived deactivation, its id stays mapped to this monitor.
            if (coordinator.GetLayer(previousLayer.LayerId) != null)
                monitorKeysById[previousLayer.LayerId] = target.MonitorId;
        }

        return new ChillBrightnessChangeResult(results);
    }

    public async Task ApplySliderBrightnessAsync(uint percentage)
    {
        if (chillBrightnessService == null || stateLayerCoordinator == null || !chillActive || isTopologyDirty)
            return;

        var brightness = Math.Min(percentage, 100u);
        // The newest value is always stored; if a loop is already running, it picks this value up
        // instead of starting another.
        pendingBrightnessValue = brightness;
        if (isRefreshing)
            return;

        isRefreshing = true;
        try
        {
            // If 40, 45 and 50 arrive while 40 is in flight, 45 is overwritten by 50 and never
            // applied.
            while (pendingBrightnessValue is { } pending &&
                   chillActive &&
                   !isTopologyDirty)
            {
                pendingBrightnessValue = null;
                // A value equal to the last one applied is skipped.
                if (pending == lastBrightnessValue)
                    continue;

                lastBrightnessValue = pending;
                var targets = CaptureChillBrightnessTargets();
                var result = await chillBrightnessService.RunActiveLayerOperationAsync(
                    targets,
                    () => SetChillLayerBrightnessAsync(targets, lastBrightnessValue, true, CancellationToken.None));
                // A result is dropped when a newer value is waiting or chill mode has stopped or
                // the topology is dirty.
                if (pendingBrightnessValue != null || !chillActive || isTopologyDirty)
                    continue;

                ApplyChillBrightnessResult(result, true, lastBrightnessValue);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the loop, and the finally block then discards any pending value.
            SetStatus(ex.Message, true, false);
            localLog.Error(UiStrings.ChillLayerName(), UiStrings.ChillBrightnessApplyFailed(), ex);
        }
        finally
        {
            isRefreshing = false;
            pendingBrightnessValue = null;
        }
    }
}
