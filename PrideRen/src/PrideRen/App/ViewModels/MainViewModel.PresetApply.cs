/*
 * Applies a preset to monitors and windows in a fixed order: it snapshots the preset, validates
 * the topology plan, enables the monitors the plan needs, writes monitor settings through the
 * preset service, disables the monitors the plan turns off, refreshes brightness state and then
 * places windows. Each stage adds to one shared list of monitor operation results. A failure
 * before the settings write ends the run early through Persist. IsBusy stays set for the whole run
 * and is cleared in finally, and the outcome carries the combined result, an optional rollback
 * notification and the caller's request token.
 */
using System.Threading;
using System.Threading.Tasks;
using App.Desktop;
using PrideRen.Core.Localization;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns early through Persist when validation, topology observation, enabling or post-enable
    /// detection fails; once settings are written, later failures are only recorded and the run
    /// continues to window placement.
    /// </summary>
    private async Task<PresetApplyOutcome> ApplyPresetCoreAsync(Preset preset, WriteOrigin origin, object requestToken, SerialTaskQueue.WorkToken request)
    {
        // Builds the working snapshot from DeepClone and Clone results of the non-null entries, so
        // a null list becomes empty and null items are dropped before any stage sees them.
        Preset snapshot = new Preset
        {
            Id = preset.Id,
            Name = preset.Name,
            Order = preset.Order,
            Color = preset.Color,
            Assignments = (preset.Assignments ?? [])
                .Where(item => item is not null)
                .Select(item => item.DeepClone())
                .ToList(),
            WindowPlacements = (preset.WindowPlacements ?? [])
                .Where(item => item is not null)
                .Select(item => item.Clone())
                .ToList()
        };

        // Set before the try so that every path out, including the early Persist returns, passes
        // through the finally that clears it.
        IsBusy = true;
        SetStatus(AppLocalization.Localizer.Format("StatusApplyingPresetFormat", snapshot.Name), false, false);
        try
        {
            // Holds only the window placements, taken from the snapshot with a second Clone, and
            // is used at the end once the monitor stages have finished.
            Preset placementPreset = new Preset
            {
                WindowPlacements = (snapshot.WindowPlacements ?? [])
                    .Select(item => item.Clone())
                    .ToList()
            };
            // The first resolve runs without inventory data, so an invalid plan is persisted with
            // its issues before any monitor or topology change is made.
            PresetTopologyPlan preflight = presetTopologyResolver.Resolve(snapshot);
            if (!preflight.IsValid)
            {
                return Persist(snapshot, preflight.Issues, requestToken);
            }

            // Only candidates that pass IsManagedMonitorId count, and the topology inventory is
            // loaded only when at least one remains.
            string[] implicitEnableCandidates = presetTopologyResolver.GetImplicitEnableCandidates(snapshot)
                .Where(IsManagedMonitorId)
                .ToArray();
            if (implicitEnableCandidates.Length > 0)
            {
                WindowsDisplayTopologyInventory? topologyInventory =
                    await LoadTopologyInventoryAsync(CancellationToken.None);
                if (topologyInventory is null)
                {
                    // With no inventory, each candidate gets its own observation failure, so two
                    // candidates give two failed results.
                    MonitorOperationResult[] failedResults = implicitEnableCandidates
                        .Select(CreateTopologyObservationFailure)
                        .ToArray();
                    return Persist(
                        snapshot,
                        failedResults,
                        requestToken);
                }

                // Grouping by MonitorId without regard to case and keeping only groups of one
                // drops any ID reported by more than one target. If "A" appears twice, it is left
                // out even when inactive and available; a single target is kept only if it is a
                // candidate and InactiveAvailable.
                string[] disconnectedPresetMonitorIds = topologyInventory.Targets
                    .GroupBy(target => target.MonitorId, StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() == 1)
                    .Select(group => group.Single())
                    .Where(target =>
                        implicitEnableCandidates.Contains(target.MonitorId, StringComparer.OrdinalIgnoreCase) &&
                        target.Availability == WindowsDisplayTopologyAvailability.InactiveAvailable)
                    .Select(target => target.MonitorId)
                    .ToArray();
                // Resolving again with the disconnected IDs can change the plan, so validity is
                // checked a second time.
                preflight = presetTopologyResolver.Resolve(
                    snapshot,
                    disconnectedPresetMonitorIds);
                if (!preflight.IsValid)
                {
                    return Persist(snapshot, preflight.Issues, requestToken);
                }
            }

            var operationResults = new List<MonitorOperationResult>();
            // Read before any topology mutation so the later wait has the refresh marker as it
            // stood before the change.
            var detectionSourceGeneration =
                Volatile.Read(in lastRefreshTicks);
            if (preflight.EnableMonitorIds.Count > 0)
            {
                WindowsDisplayTopologyMutationResult topologyResult =
                    await windowsTopologyService.ApplyAsync(
                        new WindowsDisplayTopologyMutation(
                            EnableMonitorIds: preflight.EnableMonitorIds,
                            DisableMonitorIds: [],
                            PreferredPrimaryMonitorId: null),
                        GetTopologyProfiles());
                operationResults.AddRange(topologyResult.Results);
                // Stops when the mutation failed, or when nothing was applied and no monitors are
                // expected to be active.
                if (!topologyResult.IsSuccess ||
                    (!topologyResult.Applied &&
                     topologyResult.ExpectedActiveMonitorIds.Count == 0))
                {
                    return Persist(
                        snapshot,
                        operationResults,
                        requestToken);
                }

                // On a detection failure the result is added and the run stops before any settings
                // are written.
                MonitorOperationResult? topologyDetectionFailure =
                    await WaitForRefreshedMonitorsAsync(
                        preflight.EnableMonitorIds,
                        detectionSourceGeneration,
                        MonitorDetectionMode.Fast,
                        true,
                        CancellationToken.None);
                if (topologyDetectionFailure is not null)
                {
                    operationResults.Add(topologyDetectionFailure);
                    return Persist(
                        snapshot,
                        operationResults,
                        requestToken);
                }
            }

            // Taken after the enable stage so that newly active monitors are part of the
            // snapshots.
            var monitors = GetMonitorSnapshots();
            // Names start from the settings profiles and are then overwritten by the live
            // view-model names, which win for any shared ID.
            Dictionary<string, string> monitorNames = Settings.Monitors.ToDictionary(
                profile => profile.StableId,
                DelegateCache.DelegateFactory.ProfileDisplayName,
                StringComparer.OrdinalIgnoreCase);
            foreach (MonitorItemViewModel monitor in Monitors)
            {
                monitorNames[monitor.Id] = monitor.Name;
            }

            // Captured before the preset write so the Before values show the state ahead of this
            // apply; a null result means no notification is built at the end.
            var rollbackKeys = CaptureAppliedKeys(preflight.NormalPreset!, monitors);

            localLog.Information(
                LogEvents.PresetApplyStart,
                $"preset={snapshot.Name}; snapshots={monitors.Count}");

            PresetApplicationResult presetResult = await presetService.ApplyAsync(
                preflight.NormalPreset!,
                monitors,
                Settings.CommandDelayMilliseconds);
            operationResults.AddRange(presetResult.Results);
            // Only input changes that were applied are pushed to the matching view model, matched
            // without regard to case; an ID with no view model is skipped.
            foreach (PresetInputApplicationResult inputResult in presetResult.InputResults)
            {
                if (inputResult.Result.WasApplied)
                {
                    MonitorItemViewModel? monitor = Monitors
                        .FirstOrDefault(item =>
                            string.Equals(item.Id, inputResult.MonitorId, StringComparison.OrdinalIgnoreCase));
                    monitor?.ApplyConfirmedInput(inputResult.Input);
                }
            }

            PresetResolutionResult resolved = presetKeyResolver.Resolve(
                preflight.NormalPreset!,
                monitors);
            // A monitor counts as committed when any of its results was applied.
            var committedMonitorIds = presetResult.Results
                .Where(result => result.WasApplied)
                .Select(result => result.MonitorId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Monitors with a brightness write are the ones read back after the topology stages.
            HashSet<string> readbackMonitorIds = resolved.ResolvedWrites
                .Where(DelegateCache.DelegateFactory.IsBrightnessWrite)
                .Select(write => write.MonitorId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var disableMonitorIds = new List<string>();
            // A committed monitor is kept enabled when it has no input results or any input result
            // was applied, and a failure is recorded instead. For example, a committed monitor
            // whose only input result was not applied is still disabled, while an uncommitted
            // monitor is always disabled.
            foreach (string disableMonitorId in preflight.DisableMonitorIds)
            {
                PresetInputApplicationResult[] disableInputResults = presetResult.InputResults
                    .Where(result => string.Equals(
                        result.MonitorId,
                        disableMonitorId,
                        StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (committedMonitorIds.Contains(disableMonitorId))
                {
                    if (disableInputResults.Length == 0 ||
                        disableInputResults.Any(result => result.Result.WasApplied))
                    {
                        operationResults.Add(
                            new MonitorOperationResult(
                                disableMonitorId,
                                MonitorOperationStatus.Failed,
                                "Preset input changes remained committed; the monitor was not disabled."));
                        continue;
                    }
                }

                disableMonitorIds.Add(disableMonitorId);
            }

            if (disableMonitorIds.Count > 0)
            {
                // Read again because the enable wait may have moved the marker since the first
                // read.
                detectionSourceGeneration =
                    Volatile.Read(in lastRefreshTicks);
                // The explicit primary from the plan is passed only with the disable mutation.
                WindowsDisplayTopologyMutationResult topologyResult =
                    await windowsTopologyService.ApplyAsync(
                        new WindowsDisplayTopologyMutation(
                            EnableMonitorIds: [],
                            DisableMonitorIds: disableMonitorIds,
                            PreferredPrimaryMonitorId: preflight.ExplicitPrimaryMonitorId),
                        GetTopologyProfiles());
                operationResults.AddRange(topologyResult.Results);
                // Unlike the enable stage, a failure here does not return; its results are already
                // in the list and the run goes on.
                if (topologyResult.IsSuccess &&
                    (topologyResult.Applied || topologyResult.ExpectedActiveMonitorIds.Count > 0))
                {
                    MonitorOperationResult? topologyDetectionFailure =
                        await WaitForRefreshedMonitorsAsync(
                            disableMonitorIds,
                            detectionSourceGeneration,
                            MonitorDetectionMode.Fast,
                            false,
                            CancellationToken.None);
                    if (topologyDetectionFailure is not null)
                    {
                        operationResults.Add(topologyDetectionFailure);
                    }
                }
            }

            // Refreshes all the read-back monitors in parallel before windows are placed.
            await Task.WhenAll(Monitors
                .Where(monitor => readbackMonitorIds.Contains(monitor.Id))
                .Select(monitor => monitor.RefreshCurrentStateAsync()));

            // Fresh snapshots are taken because the topology may have changed. The IsCurrent check
            // and RunIfCurrent let the placement service act only while this queue request is
            // still current.
            WindowPlacementApplicationResult windowResult =
                await windowPlacementService.ApplyAsync(
                    placementPreset,
                    GetMonitorSnapshots(),
                    CancellationToken.None,
                    () => request.IsCurrent,
                    request.RunIfCurrent);
            // Covers failures from every stage, including topology, detection and the settings
            // write.
            MonitorOperationResult[] failedOperationResults = operationResults
                .Where(item => !item.WasApplied)
                .ToArray();
            WindowPlacementResult[] windowFailures = windowResult.Results
                .Where(item => item.Status == WindowPlacementResultStatus.Partial)
                .ToArray();
            // One line per failed operation, plus a single count line when any window placement
            // was partial.
            string[] operationMessages = failedOperationResults
                .Select(item => $"{GetMonitorName(item.MonitorId, monitorNames)}: {item.Message}")
                .Concat(windowFailures.Length == 0
                    ? Array.Empty<string>()
                    : [AppLocalization.Localizer.Format("WindowApplicationFailureCountFormat", windowFailures.Length)])
                .ToArray();
            // Only two messages are shown; with five messages, two are joined and the suffix
            // reports the other three.
            string operationSummary = string.Join("; ", operationMessages.Take(2));
            if (operationMessages.Length > 2)
            {
                operationSummary += AppLocalization.Localizer.Format("WindowApplicationAdditionalFailuresFormat", operationMessages.Length - 2);
            }

            PresetApplicationResult applyResult = BuildApplyResult(
                snapshot.Id,
                operationResults,
                presetResult.InputResults,
                presetResult.PrimaryDisplayResult) with
            {
                WindowPlacementResults = windowResult.Results
            };
            // A partial window failure lowers Success to PartialSuccess, and any other status is
            // left as it is.
            if (windowResult.HasPartialFailure &&
                applyResult.Status == PresetApplicationStatus.Success)
            {
                applyResult = applyResult with { Status = PresetApplicationStatus.PartialSuccess };
            }

            string resultMessage = applyResult.Status switch
            {
                PresetApplicationStatus.Success => AppLocalization.Localizer.Format("StatusPresetAppliedFormat", snapshot.Name),
                PresetApplicationStatus.PartialSuccess => AppLocalization.Localizer.Format("StatusPresetAppliedIncompleteFormat", snapshot.Name, operationSummary),
                _ => AppLocalization.Localizer.Format("StatusPresetApplyFailedFormat", snapshot.Name, operationSummary)
            };
            SetStatus(resultMessage, true, false);

            // Each failed operation is logged with its exception, where one exists.
            foreach (MonitorOperationResult operationResult in failedOperationResults)
            {
                localLog.Error(
                    LogEvents.PresetApplyStart,
                    $"preset={snapshot.Name}; monitor={GetMonitorName(operationResult.MonitorId, monitorNames)}; {operationResult.Message}",
                    operationResult.Exception);
            }

            // When the application name is blank, the executable's file name is used. Partial
            // results are logged as errors, CorrectedAfterScaleChange as information, and other
            // statuses are not logged here.
            foreach (WindowPlacementResult windowFailure in windowResult.Results)
            {
                string applicationName = string.IsNullOrWhiteSpace(windowFailure.ApplicationName)
                    ? System.IO.Path.GetFileNameWithoutExtension(windowFailure.ExecutablePath)
                    : windowFailure.ApplicationName;
                if (windowFailure.Status == WindowPlacementResultStatus.Partial)
                {
                    localLog.Error(
                        LogEvents.WindowPlacementApplyFailed,
                        $"preset={snapshot.Name}; application={applicationName}; {windowFailure.Message}",
                        exception: null);
                }
                else if (windowFailure.Status == WindowPlacementResultStatus.CorrectedAfterScaleChange)
                {
                    localLog.Information(
                        LogEvents.WindowPlacementApplyFailed,
                        $"preset={snapshot.Name}; application={applicationName}; {windowFailure.Message}");
                }
            }

            // Corrected window placements count as successes together with applied monitor
            // operations.
            int successCount = operationResults.Count(item => item.WasApplied) + windowResult.Results.Count(item =>
                item.Status is WindowPlacementResultStatus.Success or WindowPlacementResultStatus.CorrectedAfterScaleChange);
            localLog.Information(
                LogEvents.PresetApplyStart,
                $"preset={snapshot.Name}; appliedTargets={successCount}; failedTargets={failedOperationResults.Length + windowFailures.Length}; windowFailures={windowResult.Results.Count(item => item.Status == WindowPlacementResultStatus.Partial)}");

            // Runs only when the primary display change was applied; lastRefreshedAt is set eight
            // seconds after the current time.
            if (presetResult.PrimaryDisplayResult?.WasApplied == true)
            {
                string primaryMonitorId = presetResult.PrimaryDisplayResult.MonitorId;
                lastPresetKey = primaryMonitorId;
                lastRefreshedAt = DateTimeOffset.UtcNow.AddSeconds(8);
                UpdateActiveMonitor(primaryMonitorId);
            }

            // Started without being awaited, and only when the plan had no topology changes.
            if (!preflight.HasTopologyChanges)
            {
                _ = RefreshAsync(true, MonitorDetectionMode.Fast);
            }

            // Pairs each rollback key with its desired and previous values and the journal's last
            // entry for that key, which is null when there is no journal.
            PresetAppliedNotification? notification = rollbackKeys is null
                ? null
                : new PresetAppliedNotification(
                    snapshot.Id,
                    origin,
                    rollbackKeys.Select(item => new PresetAppliedKeySnapshot(
                        item.Key,
                        item.DesiredValue,
                        item.Before,
                        writeJournal?.Last(item.Key))).ToArray());
            return new PresetApplyOutcome(
                applyResult,
                notification,
                requestToken);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions.
            IsBusy = false;
        }
    }
}
