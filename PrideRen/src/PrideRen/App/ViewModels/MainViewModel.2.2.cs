/*
 * Reconciles detected monitors with the observable Monitors collection and the saved profiles,
 * picks automation presets by monitor topology, runs synchronized brightness input sequences, and
 * sends preset and monitor writes through changeTracker on the UI dispatcher. SyncDetectedMonitors
 * takes a detection result, orders it, drops view models that are no longer present, creates or
 * updates the rest, and then calls RaiseStateChanged so bindings, commands and the layoutChanged
 * listeners refresh. The methods share mutable state across calls, including inactiveDeviceKeys,
 * cachedLabel, lastTopologySignature and the brightnessArmed and brightnessSequenceActive flags.
 */
using System.Threading.Tasks;
using System.Windows;
using Adapters;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows.Services;
using Microsoft.Win32;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Acts only when the set of stable IDs gives a signature different from the last one seen. The
    /// signature is stored before any matching, so a topology that matched nothing is not checked
    /// again until the topology changes.
    /// </summary>
    private void ApplyAutomationPresetForTopology(IReadOnlyList<MonitorSnapshot> detected)
    {
        var signature = TopologySignature.Compute(detected.Select(monitor => monitor.Identity.StableId));
        if (string.Equals(signature, lastTopologySignature, StringComparison.Ordinal))
        {
            return;
        }

        lastTopologySignature = signature;
        // A null Automations list counts as empty. Each enabled automation that matches the
        // signature adds its PresetId to a set.
        var matchedPresetIds = (Settings.Automations ?? new List<Automation>())
            .Where(automation => automation.IsEnabled && Matches(signature, automation))
            .Select(automation => automation.PresetId)
            .ToHashSet();
        // When several presets match, the one with the lowest SortOrder wins; for example, matched
        // presets with SortOrder 3 and 1 give the one with 1.
        var matchedPreset = Settings.Presets
            .OrderBy(candidate => candidate.SortOrder)
            .FirstOrDefault(candidate => matchedPresetIds.Contains(candidate.Id));
        if (matchedPreset is null)
        {
            return;
        }
        localLog.Information("Automation", "Topology match → " + matchedPreset.Name);
        // The task is discarded, so this method returns before the preset has been applied.
        _ = ApplyPresetAsync(matchedPreset, WriteOrigin.Automatic);
    }

    private void SyncDetectedMonitors(
        IReadOnlyList<MonitorSnapshot> detected,
        IReadOnlyDictionary<string, int>? inputGenerationsBeforeDetect = null)
    {
        // This order sets the target index that each monitor gets in Monitors below.
        var orderedDetected = detected
            .OrderBy(monitor => monitor.PrimaryRank)
            .ThenBy(monitor => monitor.DisplayOrder)
            .ToArray();

        // Conflict avoidance is applied only while cachedLabel is set, the current time is before
        // cachedSnapshotTime, and at least one snapshot reports a hardware address conflict. In
        // every other case the cached label is cleared.
        if (cachedLabel is not null
            && DateTimeOffset.UtcNow < cachedSnapshotTime
            && orderedDetected.Any(MonitorItemViewModel.HasHardwareAddressConflict))
        {
            orderedDetected = orderedDetected
                .Select(monitor => monitor.WithHardwareAddressConflictAvoidance(preserveIdentity: true))
                .ToArray();
        }
        else
        {
            cachedLabel = null;
        }

        // IDs are compared case-insensitively, which matches the Id lookups used later.
        var detectedIds = orderedDetected
            .Select(monitor => monitor.Identity.StableId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A device that is detected again is no longer treated as inactive.
        inactiveDeviceKeys.RemoveWhere(detectedIds.Contains);
        // Inactive monitors that still have a view model are added to the kept set, so the removal
        // pass does not dispose them even though they were not detected.
        foreach (var disabledMonitor in Monitors.Where(monitor => inactiveDeviceKeys.Contains(monitor.Id)))
        {
            detectedIds.Add(disabledMonitor.Id);
        }
        // The loop runs backwards so that RemoveAt does not shift indices that have not been
        // visited yet. Each view model is disposed before it leaves the collection.
        for (var index = Monitors.Count - 1; index >= 0; index--)
        {
            if (!detectedIds.Contains(Monitors[index].Id))
            {
                Monitors[index].Dispose();
                Monitors.RemoveAt(index);
            }
        }

        for (var targetIndex = 0; targetIndex < orderedDetected.Length; targetIndex++)
        {
            var snapshot = orderedDetected[targetIndex];
            var profile = Settings.Monitors.FirstOrDefault(saved =>
                MatchingService.IsAutomaticMatch(snapshot.Identity, saved));
            // A new profile is created only when no saved profile passes the automatic match.
            if (profile is null)
            {
                profile = new MonitorProfile
                {
                    StableId = snapshot.Identity.StableId,
                    HardwareStableId = snapshot.Identity.StableId,
                    CustomName = null,
                    Manufacturer = snapshot.Identity.Manufacturer,
                    ProductCode = snapshot.Identity.ProductCode,
                    SerialNumber = snapshot.Identity.SerialNumber,
                    LastKnownDisplayPath = snapshot.Identity.DisplayPath,
                    LastKnownDeviceName = snapshot.Identity.DeviceName,
                    LastKnownBrightness = snapshot.Brightness,
                    DisplayOrder = Settings.Monitors.Select(monitor => monitor.DisplayOrder ?? -1).DefaultIfEmpty(-1).Max() + 1
                };
                Settings.Monitors.Add(profile);
            }

            // Fills in brightness only when the profile has none, so a saved value is kept.
            profile.LastKnownBrightness ??= snapshot.Brightness;
            var existing = Monitors.FirstOrDefault(monitor =>
                string.Equals(
                    monitor.Id,
                    snapshot.Identity.StableId,
                    StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // Inserting at targetIndex places each new view model at its slot in the detection
                // order.
                Monitors.Insert(targetIndex, new MonitorItemViewModel(
                    snapshot,
                    profile,
                    monitorControl,
                    displayScaleService,
                    refreshRateService,
                    resolutionService,
                    hdrService,
                    RefreshFamilyMembership,
                    SetMonitorBrightnessAsync,
                    gpuColorProvider,
                    localLog));
            }
            else
            {
                // Uses the generation recorded before detection when the map has this ID;
                // otherwise it uses the view model's current InputGeneration.
                var inputGenerationBeforeDetect = inputGenerationsBeforeDetect?.GetValueOrDefault(
                    snapshot.Identity.StableId,
                    existing.InputGeneration)
                    ?? existing.InputGeneration;
                // Detect keeps the same display VM/slider when possible.
                existing.UpdateFromSnapshot(snapshot, inputGenerationBeforeDetect);
                var currentIndex = Monitors.IndexOf(existing);
                // The existing view model is moved rather than removed and re-added, so the same
                // instance keeps its bindings.
                if (currentIndex != targetIndex)
                {
                    Monitors.Move(currentIndex, targetIndex);
                }
            }
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Raises change notifications for the derived summary and capability properties and re-queries
    /// the sync command. It turns sync off when it is no longer possible, then notifies
    /// layoutChanged subscribers.
    /// </summary>
    private void RaiseStateChanged()
    {
        Raise(nameof(MonitorSummary));
        Raise(nameof(CanControlMonitors));
        Raise(nameof(CanRestoreWindowsLayout));
        ToggleBrightnessSyncCommand.RaiseCanExecuteChanged();
        if (!CanSynchronizeBrightness)
        {
            IsBrightnessSyncEnabled = false;
        }

        layoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetSelectedMonitor(string monitorId)
    {
        foreach (var viewModel in Monitors)
        {
            // Exactly one view model, the case-insensitive ID match, gets the flag; an unknown ID
            // clears it on all of them.
            viewModel.ApplyPrimaryFlag(string.Equals(viewModel.Id, monitorId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void ArmSynchronizedBrightnessInput() => brightnessArmed = true;

    /// <summary>
    /// Every call arms input, but the queue sequence starts only once. Repeated Begin calls without
    /// an End do not open a second sequence.
    /// </summary>
    public void BeginSynchronizedBrightnessInput()
    {
        ArmSynchronizedBrightnessInput();
        if (brightnessSequenceActive)
        {
            return;
        }

        brightnessSequenceActive = true;
        brightnessQueue.BeginSequence();
    }

    public void EndSynchronizedBrightnessInput()
    {
        // An End without an active sequence is ignored, so Begin and End calls do not need to be
        // strictly paired.
        if (!brightnessSequenceActive)
        {
            return;
        }

        brightnessSequenceActive = false;
        brightnessQueue.EndSequence();
    }

    void ISliderInteractionTarget.ArmInput() => ArmSynchronizedBrightnessInput();
    void ISliderInteractionTarget.BeginInput() => BeginSynchronizedBrightnessInput();
    void ISliderInteractionTarget.EndInput() => EndSynchronizedBrightnessInput();

    /// <summary>
    /// The returned task completes when the brightness queue has no pending work.
    /// </summary>
    internal Task WhenBrightnessIdle() => brightnessQueue.WhenIdle;

    /// <summary>
    /// Does nothing when sync is not possible. Each toggle clears the armed flag.
    /// </summary>
    private void ToggleBrightnessSync()
    {
        if (!CanSynchronizeBrightness)
        {
            return;
        }

        IsBrightnessSyncEnabled = !IsBrightnessSyncEnabled;
        brightnessArmed = false;
        if (IsBrightnessSyncEnabled)
        {
            var measuredValues = Monitors
                .Where(monitor => monitor.SupportsBrightness)
                .Select(monitor => (double)monitor.Brightness)
                .ToArray();
            // The starting average uses only monitors that support brightness, so 40 and 70 give
            // 55; with no such monitor it falls back to 50.
            averageBrightness = measuredValues.Length == 0 ? 50 : measuredValues.Average();
            Raise(nameof(IsCompanyHardwareDisplay));
            Raise(nameof(SyncCalibrationDetail));
            PersistSyncSettingsAsync(Localizer.Translate("BrightnessSyncEnabledMessage"), true);
        }
        else
        {
            PersistSyncSettingsAsync(Localizer.Translate("BrightnessSyncDisabledMessage"), true);
        }
    }

    internal void ShowMonitorIndicator(string monitorId, ReleaseVisibilityOption indicator)
    {
        var monitor = Monitors.FirstOrDefault(item => string.Equals(item.Id, monitorId, StringComparison.OrdinalIgnoreCase));
        // An unknown ID is ignored.
        monitor?.SetSchedule(indicator);
    }

    /// <summary>
    /// Re-raises the settings-backed properties, rebuilds Presets in SortOrder, applies the
    /// matching saved profile to each monitor, and re-sorts the monitors. The profile passed may be
    /// null when nothing matches.
    /// </summary>
    public void ReloadSettings()
    {
        Raise(nameof(StartWithWindows));
        Raise(nameof(MinimizeToTray));
        Raise(nameof(LiveBrightnessUpdates));
        Raise(nameof(AutomaticallyApplyTopologyMatches));
        Raise(nameof(AutomaticAutomaticRestoreCandidate));
        Raise(nameof(AutomaticManualRestoreCandidate));
        Raise(nameof(AutomaticSchedulingInfluence));
        Raise(nameof(RetryGpuColorVerification));
        Raise(nameof(RetryGpuColorAfterWake));
        Presets.Clear();
        foreach (var preset in Settings.Presets.OrderBy(preset => preset.SortOrder))
        {
            Presets.Add(preset);
        }

        foreach (var monitor in Monitors)
        {
            var savedMonitor = Settings.Monitors.FirstOrDefault(item =>
                MatchingService.IsAutomaticMatch(monitor.Identity, item));
            monitor.ApplyProfile(savedMonitor);
        }

        SortMonitorsByOrder();
    }

    private void SortMonitorsByOrder()
    {
        // OrderBy is stable, so monitors with equal DisplayOrder keep their current relative
        // order. Each item is then moved into its slot one index at a time.
        var orderedMonitors = Monitors.OrderBy(monitor => monitor.DisplayOrder).ToArray();
        for (var index = 0; index < orderedMonitors.Length; index++)
        {
            var currentIndex = Monitors.IndexOf(orderedMonitors[index]);
            if (currentIndex != index)
            {
                Monitors.Move(currentIndex, index);
            }
        }
    }

    public Task ApplyPresetAsync(Preset preset, WriteOrigin origin = WriteOrigin.Manual) =>
        ApplyPresetWithResultAsync(preset, origin);

    internal Task<PresetApplicationResult> ApplyPresetWithResultAsync(
        Preset preset,
        WriteOrigin origin = WriteOrigin.Manual)
    {
        // A preset-applied callback needs an active write journal; otherwise the call fails before
        // any work starts.
        if (presetAppliedCallback is not null && writeJournal is null) throw new InvalidOperationException("A CompletionToken requires the active WriteJournal.");
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Off the UI thread, the method calls itself again on the dispatcher and unwraps the
            // nested task.
            return dispatcher.InvokeAsync(() => ApplyPresetWithResultAsync(preset, origin)).Task.Unwrap();
        }

        // A new object is created on every call, so its identity links this run to its completion
        // step.
        var reservation = new object();
        var outcome = changeTracker.RunCoalesced(() => RunPresetApplication(preset, origin, reservation));
        return CompletePresetApplicationAsync(outcome, reservation);
    }

    internal Task<MonitorOperationResult> WriteMonitorValue(
        WriteKey key,
        object reservation,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.InvokeAsync(
                () => WriteMonitorValue(key, reservation, transition, origin, context, cancellationToken)).Task.Unwrap();
        }

        // After marshaling to the UI thread, writes are queued through changeTracker rather than
        // coalesced like preset applications.
        return changeTracker.RunQueued(
            () => WriteMonitorValueAsync(key, reservation, transition, origin, context, cancellationToken));
    }

    /// <summary>
    /// Produces at most 10 intermediate values, and fewer when the gap is smaller. From 20 to 25,
    /// stepCount is 5 and the result is 21 through 25; from 0 to 100 it is 10, 20 through 100.
    /// Equal inputs give an empty list.
    /// </summary>
    private static IReadOnlyList<uint> BuildBrightnessSteps(uint from, uint to)
    {
        if (from == to)
        {
            return Array.Empty<uint>();
        }

        var stepCount = (int)Math.Min(10L, Math.Abs((long)to - from));
        var steps = new List<uint>(stepCount);
        for (var step = 1; step <= stepCount; step++)
        {
            var value = (uint)Math.Clamp(
                Math.Round(from + ((double)to - from) * step / stepCount, MidpointRounding.AwayFromZero),
                0d,
                100d);
            // Rounding can repeat a value, so consecutive duplicates are skipped.
            if (steps.Count == 0 || steps[^1] != value)
            {
                steps.Add(value);
            }
        }

        // The last entry is forced to the target, even if clamping to 0–100 produced a different
        // value.
        if (steps[^1] != to)
        {
            steps[^1] = to;
        }

        return steps;
    }

    /// <summary>
    /// A transition value outside the four listed ones throws.
    /// </summary>
    private static TimeSpan GetTransitionDuration(PresetTransition transition) => transition switch
    {
        PresetTransition.Instant => TimeSpan.Zero,
        PresetTransition.Short => TimeSpan.FromSeconds(2),
        PresetTransition.Standard => TimeSpan.FromSeconds(5),
        PresetTransition.Long => TimeSpan.FromSeconds(10),
        _ => throw new ArgumentOutOfRangeException(nameof(transition), transition, null)
    };

    /// <summary>
    /// Both helpers pass one ID and an empty list for the other direction.
    /// </summary>
    public Task DisableWindowsDisplayAsync(MonitorItemViewModel monitor) =>
        SetWindowsDisplayEnabled(Array.Empty<string>(), new SingleItemList<string>(monitor.Id));

    public Task EnableWindowsDisplayAsync(string monitorId) =>
        SetWindowsDisplayEnabled(new SingleItemList<string>(monitorId), Array.Empty<string>());

    private Task SetWindowsDisplayEnabled(
        IReadOnlyList<string> monitorIdsToEnable,
        IReadOnlyList<string> monitorIdsToDisable)
    {
        return changeTracker.RunQueued(
            () => ApplyWindowsDisplayChangesAsync(monitorIdsToEnable, monitorIdsToDisable));
    }

    /// <summary>
    /// Each snapshot comes from the monitor's current user-input state.
    /// </summary>
    private IReadOnlyList<MonitorSnapshot> GetMonitorSnapshots() =>
        Monitors.Select(monitor => monitor.CreateUserInputSnapshot()).ToArray();

    /// <summary>
    /// Enabling only clears the inactive keys. Disabling skips any ID in monitorKeySet, marks the
    /// rest inactive, and disposes and removes their view models.
    /// </summary>
    private void UpdateDisabledMonitors(IReadOnlyCollection<string> monitorIds, bool enabled)
    {
        if (enabled)
        {
            foreach (var monitorId in monitorIds)
            {
                inactiveDeviceKeys.Remove(monitorId);
            }

            return;
        }

        var removed = false;
        foreach (var monitorId in monitorIds)
        {
            if (monitorKeySet.Contains(monitorId))
            {
                continue;
            }

            inactiveDeviceKeys.Add(monitorId);
            for (var index = Monitors.Count - 1; index >= 0; index--)
            {
                if (string.Equals(Monitors[index].Id, monitorId, StringComparison.OrdinalIgnoreCase))
                {
                    Monitors[index].Dispose();
                    Monitors.RemoveAt(index);
                    removed = true;
                }
            }
        }

        // State notifications are raised only when at least one view model was removed.
        if (removed)
        {
            RaiseStateChanged();
        }
    }

    private static PresetApplicationResult BuildPresetResult(
        Guid presetId,
        IReadOnlyList<MonitorOperationResult> monitorResults,
        IReadOnlyList<PresetInputApplicationResult> inputResults)
    {
        PresetApplicationStatus status;
        // An empty result list counts as Success. With three results where one succeeded the
        // status is Partial, and with none succeeded it is Failed.
        if (monitorResults.Count == 0
            || monitorResults.All(result => result.Status == MonitorOperationStatus.Succeeded))
        {
            status = PresetApplicationStatus.Success;
        }
        else if (monitorResults.Any(result => result.Status == MonitorOperationStatus.Succeeded))
        {
            status = PresetApplicationStatus.Partial;
        }
        else
        {
            status = PresetApplicationStatus.Failed;
        }

        return new PresetApplicationResult(presetId, status, monitorResults) { InputResults = inputResults };
    }
}
