/*
 * Applies a preset to the monitors in stages, with IsBusy set for the whole run and a write-origin
 * scope held around it. The topology coordinator first resolves the preset into a plan, and the
 * Windows topology service turns on any monitors the plan enables. Those monitors must be verified
 * before the preset service writes the normal preset's values. Input switches are passed on to
 * matching monitor view models. Monitors the plan disables are turned off only if no preset write
 * targets them. Results from every stage go into one list that drives the summary message, the
 * logging and the returned outcome, which may carry a notification of the applied keys.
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
    /// Push returns a disposable scope, and `using var` keeps the origin pushed until the awaited
    /// application finishes.
    /// </summary>
    private async Task<ApplyPresetOutcome> RunPresetApplication(Preset preset, WriteOrigin origin, object? requestIdentity = null)
    {
        using var _ = PrideRen.Core.Services.WriteOriginContext.Push(origin);
        return await RunPresetApplicationOnUi(preset, origin, requestIdentity);
    }

    private async Task<ApplyPresetOutcome> RunPresetApplicationOnUi(
        Preset preset,
        WriteOrigin writeOrigin,
        object? requestIdentity)
    {
        // IsBusy is set before the try block, so the finally block resets it on every exit,
        // including the early returns and any exception.
        IsBusy = true;
        SetExecutionProgress(Localizer.TranslateFormat(StringTable.Hm(), new object[] { preset.Name }));
        try
        {
            var topologyPlan = presetTopologyCoordinator.Resolve(preset);
            // An invalid plan returns before any topology or value change, with only the plan's
            // issues in the outcome.
            if (!topologyPlan.IsValid)
            {
                return CreateOutcome(preset, topologyPlan.Issues, requestIdentity);
            }

            var results = new List<MonitorOperationResult>();
            // The lastActivityTicks value is read before the mutation and passed to the
            // verification call. It is read again before the disable step, because the enable and
            // apply steps may have moved it.
            var topologyVersion = Volatile.Read(ref lastActivityTicks);
            if (topologyPlan.EnableMonitorIds.Count > 0)
            {
                var enableResult = await windowsTopologyService.ApplyAsync(
                    new WindowsDisplayTopologyMutation(topologyPlan.EnableMonitorIds, Array.Empty<string>()),
                    Settings.Monitors);
                results.AddRange(enableResult.Results);
                // The method stops when the call failed, or when nothing was applied and no active
                // monitors are expected. A successful call that applied nothing but lists expected
                // active ids carries on.
                if (!enableResult.IsSuccess || !enableResult.Applied && enableResult.ExpectedActiveMonitorIds.Count == 0)
                {
                    return CreateOutcome(preset, results, requestIdentity);
                }

                var enableVerificationFailure = await SetMonitorsEnabledAsync(
                    topologyPlan.EnableMonitorIds,
                    true,
                    topologyVersion);
                // A non-null result means enabling could not be confirmed, so no preset values are
                // written.
                if (enableVerificationFailure is not null)
                {
                    results.Add(enableVerificationFailure);
                    return CreateOutcome(preset, results, requestIdentity);
                }
            }

            var monitorSnapshots = GetMonitorSnapshots();
            // Keys are DisplayMonitorId, compared without regard to case. A blank displayed name
            // falls back to the resolution monitor id, then to Id. ToDictionary throws if two
            // monitors share a key.
            var monitorNames = Settings.Monitors.ToDictionary(
                m => m.DisplayMonitorId,
                m => string.IsNullOrWhiteSpace(m.Identification.DisplayedName)
                    ? (m.TryGetResolutionMonitorId(out var resolutionMonitorId) ? resolutionMonitorId : m.Id)
                    : m.Identification.DisplayedName,
                StringComparer.OrdinalIgnoreCase);
            // Entries from the monitor view models are added or overwritten, so their names win
            // over the settings names.
            foreach (var monitor in Monitors)
            {
                monitorNames[monitor.Id] = monitor.Name;
            }
            // Prior values are captured before the preset is applied. A null result means no
            // applied notification is built at the end.
            var appliedKeys = CaptureValueRollbackSnapshots(
                topologyPlan.NormalPreset,
                monitorSnapshots);
            localLog.Information(StringTable.Fi(), $"{StringTable.LoadString3942()}{preset.Name}{StringTable.LoadString3943()}{monitorSnapshots.Count}{StringTable.LoadString3874()}");
            var presetResult = await presetService.ApplyAsync(
                topologyPlan.NormalPreset,
                monitorSnapshots,
                Settings.CommandDelayMilliseconds);
            results.AddRange(presetResult.Results);
            foreach (var inputResult in presetResult.InputResults)
            {
                // Only successful input switches reach a view model, and a result whose id matches
                // no view model is dropped.
                if (!inputResult.Result.IsSuccess)
                {
                    continue;
                }

                var monitor = Monitors.FirstOrDefault(m => string.Equals(m.Id, inputResult.MonitorId, StringComparison.OrdinalIgnoreCase));
                monitor?.OnInputChanged(inputResult.Input);
            }
            // These are the monitor ids the resolved preset writes to, leaving out
            // workspace-layout writes.
            var writtenMonitorIds = presetKeyResolver.Resolve(topologyPlan.NormalPreset, monitorSnapshots).ResolvedWrites
                .Where(write => write.Kind != PresetWriteTargetKind.WorkspaceLayout)
                .Select(write => write.MonitorId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hiddenMonitorIds = new List<string>();
            foreach (var monitorId in topologyPlan.DisableMonitorIds)
            {
                var inputResults = presetResult.InputResults
                    .Where(result => string.Equals(result.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // A monitor that is due to be disabled but is also written by the preset is kept
                // out of the disable step and recorded as Failed. This happens when it has no
                // input results or at least one successful one. If all of its input results
                // failed, it is still disabled.
                if (writtenMonitorIds.Contains(monitorId) &&
                    (inputResults.Length == 0 || inputResults.Any(result => result.Result.IsSuccess)))
                {
                    results.Add(new MonitorOperationResult(
                        monitorId,
                        MonitorOperationStatus.Failed,
                        StringTable.LoadString3944()));
                    continue;
                }

                hiddenMonitorIds.Add(monitorId);
            }

            if (hiddenMonitorIds.Count > 0)
            {
                topologyVersion = Volatile.Read(ref lastActivityTicks);
                var disableResult = await windowsTopologyService.ApplyAsync(
                    new WindowsDisplayTopologyMutation(Array.Empty<string>(), hiddenMonitorIds, topologyPlan.ExplicitPrimaryMonitorId),
                    Settings.Monitors);
                results.AddRange(disableResult.Results);
                // Verification runs only after a successful disable that applied changes or
                // expects active ids. Unlike the enable step, a failure here is recorded but does
                // not end the method.
                if (disableResult.IsSuccess && (disableResult.Applied || disableResult.ExpectedActiveMonitorIds.Count > 0))
                {
                    var disableVerificationFailure = await SetMonitorsEnabledAsync(
                        hiddenMonitorIds,
                        false,
                        topologyVersion);
                    if (disableVerificationFailure is not null)
                    {
                        results.Add(disableVerificationFailure);
                    }
                }
            }

            // Skipped results are left out of the summary and the per-result log, but they still
            // reach BuildPresetResult.
            var effectiveResults = results
                .Where(static result => result.Status != MonitorOperationStatus.Skipped)
                .ToArray();
            // For example, with 5 effective results, the first 2 are formatted and joined, and the
            // remaining count of 3 goes into the extra format string.
            var monitorSummary = string.Join(StringTable.aig(), effectiveResults.Take(2).Select(result => FormatPresetMonitorOutcome(result, monitorNames)));
            if (effectiveResults.Length > 2)
            {
                monitorSummary += Localizer.TranslateFormat(StringTable.Ht(), new object[] { effectiveResults.Length - 2 });
            }

            var executionResult = BuildPresetResult(preset.Id, results, presetResult.InputResults);
            var summaryMessage = executionResult.Status switch
            {
                PresetApplicationStatus.Success => Localizer.TranslateFormat(StringTable.Hq(), new object[] { preset.Name }),
                PresetApplicationStatus.Partial => Localizer.TranslateFormat(StringTable.Hr(), new object[] { preset.Name, monitorSummary }),
                _ => Localizer.TranslateFormat(StringTable.Hs(), new object[] { preset.Name, monitorSummary })
            };
            SetExecutionProgress(summaryMessage, announce: true);
            // Every non-skipped result is logged at error level, successes included.
            foreach (var result in effectiveResults)
            {
                localLog.Error(StringTable.Fi(), $"{StringTable.aJa()}{preset.Name}{StringTable.aJB()}{ResolvePresetMonitorName(result.MonitorId, monitorNames)}{StringTable.LoadString3914()}{result.Message}", result.Exception);
            }

            var failedCount = results.Count(static result => result.Status == MonitorOperationStatus.Failed);
            localLog.Information(StringTable.Fi(), $"{StringTable.aJa()}{preset.Name}{StringTable.LoadString3945()}{failedCount}{StringTable.LoadString3946()}{effectiveResults.Length}{StringTable.LoadString3947()}");
            // This is the last non-null monitor id among the display targets of the plan's
            // primary-display assignments.
            var activatedMonitorId = topologyPlan.NormalPreset.Assignments.OfType<PrimaryDisplayAssignment>()
                .Select(assignment => assignment.Target)
                .OfType<DisplaysTarget>()
                .SelectMany(target => target.MonitorIds)
                .LastOrDefault(monitorId => monitorId is not null);
            if (activatedMonitorId is not null)
            {
                var lastResult = presetResult.Results.LastOrDefault();
                // The selection moves only when the preset service's final result succeeded and
                // concerns that same monitor.
                if (lastResult is not null && lastResult.IsSuccess &&
                    string.Equals(lastResult.MonitorId, activatedMonitorId, StringComparison.OrdinalIgnoreCase))
                {
                    cachedLabel = activatedMonitorId;
                    // The cached label is paired with a time 8 seconds ahead of now.
                    cachedSnapshotTime = DateTimeOffset.UtcNow.AddSeconds(8);
                    SetSelectedMonitor(activatedMonitorId);
                }
            }

            if (!topologyPlan.HasTopologyChanges)
            {
                // The refresh is started without being awaited, and only when the plan changes no
                // topology.
                _ = RefreshAsync(true, MonitorDetectionMode.Default);
            }
            var appliedNotification = appliedKeys is not null
                ? new PresetAppliedNotification(preset.Id, writeOrigin, appliedKeys.Select(ToAppliedKeySnapshot).ToArray())
                : null;
            return new ApplyPresetOutcome(executionResult, appliedNotification, requestIdentity);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
