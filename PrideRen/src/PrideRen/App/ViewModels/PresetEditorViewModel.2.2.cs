/*
 * Keeps a preset editor's assignment view models, event subscriptions, editing state and
 * underlying preset model in step with each other and with the monitors currently known. Stale
 * monitor entries are pruned against a case-insensitive set of valid ids, and the Assignments
 * collection is reordered in place so existing view models survive. Each assignment and its
 * features get property and collection handlers, stored in dictionaries so the same delegates can
 * be detached later. Model refresh either loads fresh state from the view models or writes
 * reliable live readings back into existing model assignments. The isApplyingPreset flag mutes
 * change handlers during that write-back, and needsModelSync tells SyncToModel whether to commit
 * view-model edits or resync assignments.
 */
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    private void RemoveStaleAssignments()
    {
        // A monitor id stays valid if it belongs to a monitor editor, is the only display of a
        // model assignment's target, or is a profile's selection id; the comparer makes "DISPLAY1"
        // and "display1" the same id.
        var validMonitorIds = monitorEditors
            .Select(static monitor => monitor.Id)
            .Concat(Model.Assignments
                .OfType<PresetAssignment>()
                .Select(static assignment => assignment.Target)
                .OfType<DisplaysTarget>()
                .Where(target => target.DisplayIds.Length == 1)
                .Select(static target => target.DisplayIds[0]))
            .Concat(monitorProfiles.Select(static monitor => monitor.SelectionId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are copied to an array first because removing from the dictionary while enumerating
        // its live key collection would throw.
        foreach (var monitorId in assignmentViewModels.Keys.ToArray())
        {
            if (validMonitorIds.Contains(monitorId)) continue;
            // Detaching handlers here releases the removed view model from this editor's events.
            if (assignmentViewModels.Remove(monitorId, out var removedAssignment))
            {
                UnsubscribeAssignment(removedAssignment);
            }
        }
    }

    private void PruneKnownIds()
    {
        // Same validity rule as RemoveStaleAssignments, applied to the two id sets instead of the
        // view-model dictionary.
        var validMonitorIds = monitorEditors
            .Select(static monitor => monitor.Id)
            .Concat(Model.Assignments
                .OfType<PresetAssignment>()
                .Select(static assignment => assignment.Target)
                .OfType<DisplaysTarget>()
                .Where(target => target.DisplayIds.Length == 1)
                .Select(static target => target.DisplayIds[0]))
            .Concat(monitorProfiles.Select(static monitor => monitor.SelectionId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        assignedIds.RemoveWhere(monitorId => !validMonitorIds.Contains(monitorId));
        knownDisplayIds.RemoveWhere(monitorId => !validMonitorIds.Contains(monitorId));
    }

    private void RebuildSettingSnapshots()
    {
        foreach (var target in Targets)
        {
            // The snapshot stores the assignment and kind rather than the setting object, so
            // ApplyEditingState can find the matching setting after the target's settings are
            // recreated.
            var action = target.Settings.LastOrDefault(static setting => setting.IsEditing);
            if (action is null)
            {
                // A disconnected monitor keeps its pending state so editing can resume when it
                // reconnects; a connected monitor with nothing being edited drops it.
                if (target.IsConnected) pendingStates.Remove(target.MonitorId);
                continue;
            }
            // The last setting in edit mode wins when several are.
            pendingStates[target.MonitorId] = new(action.Assignment, action.Kind);
        }
    }

    private void ApplyEditingState(PresetTargetEditorViewModel target)
    {
        // Only monitors with a stored snapshot are touched; other targets keep whatever editing
        // state they have.
        if (!pendingStates.TryGetValue(target.MonitorId, out var cached)) return;
        // A snapshot with an assignment matches by reference only; one without matches the first
        // unassigned setting of the same kind.
        var action = cached.Assignment is null
            ? target.Settings.FirstOrDefault(setting => setting.Assignment is null && setting.Kind == cached.Kind)
            : target.Settings.FirstOrDefault(setting => ReferenceEquals(setting.Assignment, cached.Assignment));
        if (action is null)
        {
            if (target.IsConnected) pendingStates.Remove(target.MonitorId);
            return;
        }
        // A matching setting that cannot be edited leaves the snapshot in place without entering
        // edit mode.
        if (action.CanEdit) action.SetEditing(true);
    }

    private void SetAssignments(IReadOnlyList<PresetAssignmentViewModel> orderedViewedAssignments)
    {
        // Preserve already realized assignment view models.
        var target = orderedViewedAssignments.ToHashSet();
        // Removal walks backwards so earlier indices stay valid after each RemoveAt.
        for (var index = Assignments.Count - 1; index >= 0; --index)
        {
            var assignment = Assignments[index];
            if (!target.Contains(assignment)) Assignments.RemoveAt(index);
        }
        // Example: current [A,B,C], wanted [C,A]; B is removed giving [A,C], then C found at 1 is
        // moved to 0 giving [C,A], and A is already at 1.
        for (var targetIndex = 0; targetIndex < orderedViewedAssignments.Count; ++targetIndex)
        {
            var assignment = orderedViewedAssignments[targetIndex];
            var currentIndex = Assignments.IndexOf(assignment);
            if (currentIndex < 0)
            {
                // Only newly inserted view models are subscribed; moved ones keep their existing
                // handlers.
                Assignments.Insert(targetIndex, assignment);
                SubscribeAssignment(assignment);
            }
            else if (currentIndex != targetIndex)
            {
                Assignments.Move(currentIndex, targetIndex);
            }
        }
    }

    private void SubscribeAssignment(PresetAssignmentViewModel assignment)
    {
        // The editedAssignments set makes subscription idempotent, so a view model is never wired
        // twice.
        if (!editedAssignments.Add(assignment)) return;
        // Feature-selection changes always mark the monitor dirty; any other property must pass
        // ShouldNotifyDirty first.
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (isApplyingPreset) return;
            InvalidateTopologyOnMeaningfulChange(e);
            if (e.PropertyName == nameof(PresetAssignmentViewModel.SelectedFeature) ||
                e.PropertyName == nameof(PresetAssignmentViewModel.FeatureSelectionVersion) ||
                e.PropertyName == nameof(PresetAssignmentViewModel.ShowsAllFeatures))
            {
                RequestDirtyNotification(assignment.MonitorId);
                return;
            }
            if (!ShouldNotifyDirty(e)) return;
            RequestDirtyNotification(assignment.MonitorId);
        };
        // The lambda is kept so UnsubscribeAssignment can detach exactly this delegate.
        assignmentChangeHandlers[assignment] = handler;
        assignment.PropertyChanged += handler;
        // The per-feature handler dictionary must exist before SubscribeFeature, which indexes it
        // for this assignment directly.
        var featureHandlers = featureChangeHandlers[assignment] = [];
        foreach (var feature in assignment.Features)
        {
            SubscribeFeature(assignment, feature);
        }
        // Keeps feature subscriptions matched to additions and removals in the feature collection,
        // then marks the monitor dirty; nothing happens while a preset is being applied.
        var featureCollectionChanged = new NotifyCollectionChangedEventHandler((_, e) =>
        {
            if (isApplyingPreset) return;
            if (e.OldItems is not null)
            {
                foreach (PresetFeatureViewModel feature in e.OldItems)
                {
                    UnsubscribeFeature(assignment, feature);
                }
            }
            if (e.NewItems is not null)
            {
                foreach (PresetFeatureViewModel feature in e.NewItems)
                {
                    SubscribeFeature(assignment, feature);
                }
            }
            RequestDirtyNotification(assignment.MonitorId);
        });
        collectionHandlers[assignment] = featureCollectionChanged;
        assignment.Features.CollectionChanged += featureCollectionChanged;
    }

    private void SubscribeFeature(PresetAssignmentViewModel assignment, PresetFeatureViewModel feature)
    {
        var handlers = featureChangeHandlers[assignment];
        // A feature already in the dictionary is skipped, so repeated collection events never
        // double-subscribe.
        if (handlers.ContainsKey(feature)) return;
        // Every feature shares OnModelPropertyChanged, but it is recorded per feature so it can be
        // removed individually.
        PropertyChangedEventHandler handler = OnModelPropertyChanged;
        handlers[feature] = handler;
        feature.PropertyChanged += handler;
    }

    private void UnsubscribeFeature(PresetAssignmentViewModel assignment, PresetFeatureViewModel feature)
    {
        // Unknown assignments or features are ignored, so this is a no-op if called twice.
        if (!featureChangeHandlers.TryGetValue(assignment, out var handlers) ||
            !handlers.Remove(feature, out var handler)) return;
        feature.PropertyChanged -= handler;
    }

    private void UnsubscribeAssignment(PresetAssignmentViewModel assignment)
    {
        // Only assignments registered by SubscribeAssignment are unwired; the rest of the method
        // reverses each handler it attached.
        if (!editedAssignments.Remove(assignment)) return;
        if (assignmentChangeHandlers.Remove(assignment, out var handler))
        {
            assignment.PropertyChanged -= handler;
        }
        if (collectionHandlers.Remove(assignment, out var collectionHandler))
        {
            assignment.Features.CollectionChanged -= collectionHandler;
        }
        if (featureChangeHandlers.Remove(assignment, out var featureHandlers))
        {
            foreach (var (feature, featureHandler) in featureHandlers)
            {
                feature.PropertyChanged -= featureHandler;
            }
        }
    }

    private void RefreshFromModel()
    {
        // An empty model is filled from the current view state; a populated one has its stored
        // values overwritten by live readings.
        if (Model.Assignments.Count == 0)
        {
            LoadFromModel();
        }
        else
        {
            ApplyCapturedValues();
        }
    }

    private void LoadFromModel()
    {
        // Clearing the flag first makes the SyncToModel call below take the SyncAssignments path
        // instead of committing view-model edits.
        needsModelSync = false;
        foreach (var assignment in Assignments)
        {
            assignment.CaptureCurrentState();
        }
        hasCapturedState = true;
        // Falls back to the first choice, so PrimaryChoices must not be empty here.
        SelectedPrimary = PrimaryChoices.FirstOrDefault(HasPrimaryDisplayChoice)
            ?? PrimaryChoices[0];
        RemovePrimaryAssignments();
        SyncToModel();
        ApplyHdrAndSaturation();
        RebuildTargets();
        RefreshDerivedState();
    }

    private void ApplyCapturedValues()
    {
        // While set, the assignment and feature-collection handlers return early, so writing
        // captured values does not raise dirty notifications.
        isApplyingPreset = true;
        try
        {
            // The model list is copied so it can be iterated safely.
            foreach (var assignment in Model.Assignments.ToArray())
            {
                if (assignment is PrimaryDisplayAssignment) continue;
                if (assignment.Target is not DisplaysTarget displaysTarget) continue;
                // Only assignments aimed at exactly one display with a matching view model are
                // updated.
                if (displaysTarget.DisplayIds is not [var connectedDisplayId]) continue;
                if (FindAssignment(connectedDisplayId) is not { } viewedAssignment) continue;
                var viewedMonitor = FindMonitor(connectedDisplayId);
                switch (assignment)
                {
                    // Each case writes only when a reliable current value exists; otherwise the
                    // model keeps its stored value.
                    case InputAssignment input when viewedAssignment.TryGetReliableCurrentInput(out var currentInput):
                        input.Input = currentInput;
                        viewedAssignment.ApplyCapturedInput(currentInput);
                        break;
                    case BrightnessAssignment brightness
                        when viewedAssignment.TryGetReliableCurrentFeature(16, out var currentBrightness):
                        brightness.Percentage = currentBrightness;
                        viewedAssignment.ApplyCapturedFeature(16, currentBrightness);
                        break;
                    case LegacyVcpAssignment legacy
                        when viewedAssignment.TryGetReliableCurrentFeature(legacy.Code, out var currentValue):
                        legacy.Value = currentValue;
                        viewedAssignment.ApplyCapturedFeature(legacy.Code, currentValue);
                        break;
                    case VcpContinuousAssignment continuous
                        when viewedAssignment.TryGetReliableCurrentFeature(continuous.Code, out var currentContinuousValue):
                        continuous.Percentage = currentContinuousValue;
                        viewedAssignment.ApplyCapturedFeature(continuous.Code, currentContinuousValue);
                        break;
                    case ScaleAssignment scaleAssignment when viewedAssignment.CurrentScale is { } scale:
                        scaleAssignment.Percentage = scale;
                        viewedAssignment.ApplyCapturedScale(scale);
                        break;
                    case ResolutionAssignment resolutionAssignment when viewedAssignment.CurrentResolution is { } resolution:
                        resolutionAssignment.Resolution = resolution;
                        viewedAssignment.ApplyCapturedResolution(resolution);
                        break;
                    case RefreshAssignment refreshAssignment when viewedAssignment.CurrentRefreshRate is { } refreshRate:
                        refreshAssignment.Hertz = refreshRate;
                        viewedAssignment.ApplyCapturedRefreshRate(refreshRate);
                        break;
                    // HDR and saturation update only the model, from the monitor editor, and HDR
                    // only when supported and not force-disabled.
                    case HdrAssignment hdrAssignment
                        when viewedMonitor?.ReliableHdrState is { IsSupported: true, IsForceDisabled: false } hdrState:
                        hdrAssignment.Enabled = hdrState.IsEnabled;
                        break;
                    case SaturationAssignment saturationAssignment
                        when viewedMonitor?.ConfirmedSaturationPercentage is { } confirmedSaturation:
                        saturationAssignment.Percentage = confirmedSaturation;
                        break;
                }
            }
            var primaryAssignments = Model.Assignments.OfType<PrimaryDisplayAssignment>()
                .Where(static assignment => assignment.PreviousPrimaryDisplayId is null)
                .ToArray();
            var currentPrimaryIds = Assignments
                .Where(static assignment => assignment.IsPrimary)
                .Select(static assignment => assignment.MonitorId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The primary target is rewritten only when exactly one primary assignment has no
            // previous display and exactly one distinct monitor is flagged primary.
            if (primaryAssignments is [var primaryAssignment]
                && currentPrimaryIds is [var primaryDisplayId])
            {
                primaryAssignment.Target = new DisplaysTarget { DisplayIds = [primaryDisplayId] };
                SetPrimaryMonitor(primaryDisplayId);
            }
        }
        finally
        {
            isApplyingPreset = false;
            // The reset runs even on an exception; setting needsModelSync makes the next
            // SyncToModel commit view-model edits.
            needsModelSync = true;
        }
        // These run after the flag is cleared, so their changes are handled normally; an exception
        // above skips them.
        RebuildTargets();
        RefreshDerivedState();
    }

    private void NotifyDisplayChanged(string? changedMonitorId = null)
    {
        displayChangedCallback?.Invoke(changedMonitorId);
        // A display change outside any apply operation cancels a pending commit, so SyncToModel
        // resyncs assignments instead.
        if (!isApplyingPreset && !isApplying)
            needsModelSync = false;
    }

    /// <summary>
    /// Returns the first case-insensitive match, or null when none exists.
    /// </summary>
    private PresetAssignmentViewModel? FindAssignment(string monitorId) =>
        Assignments.FirstOrDefault(assignment => string.Equals(assignment.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase));

    private MonitorEditorViewModel? FindMonitor(string monitorId) =>
        monitorEditors.FirstOrDefault(monitor => string.Equals(monitor.Id, monitorId, StringComparison.OrdinalIgnoreCase));

    private void ApplyHdrAndSaturation()
    {
        foreach (var target in monitorEditors)
        {
            if (target.ReliableHdrState is { IsSupported: true, IsForceDisabled: false } hdrState)
            {
                // Creates the top-level assignment if missing, otherwise updates its value in
                // place.
                UpsertTopLevel(target.Id, () => new HdrAssignment(hdrState.IsEnabled), assignment =>
                    assignment.Enabled = hdrState.IsEnabled);
            }
            if (target.ConfirmedSaturationPercentage is { } saturation)
            {
                UpsertTopLevel(target.Id, () => new SaturationAssignment(saturation), assignment =>
                    assignment.Percentage = saturation);
            }
        }
    }

    private void RemovePrimaryAssignments()
    {
        // Every model assignment for which AllFeaturesSupported returns true is removed.
        Model.Assignments.RemoveAll(AllFeaturesSupported);
    }

    private void RaiseTopologyChanged()
    {
        // The signature is computed from assignmentNames; ClearTopologySignature sends null
        // instead, and both refresh the same dependent bindings.
        topologyChangedCallback(Model.Id, TopologySignature.Compute(assignmentNames));
        Raise(nameof(CanConfigure));
        Raise(nameof(ConfigureButtonText));
        Raise(nameof(ClearTopologyVisibility));
        ClearTopologyCommand.RaiseCanExecuteChanged();
    }

    private void ClearTopologySignature()
    {
        topologyChangedCallback(Model.Id, null);
        Raise(nameof(CanConfigure));
        Raise(nameof(ConfigureButtonText));
        Raise(nameof(ClearTopologyVisibility));
        ClearTopologyCommand.RaiseCanExecuteChanged();
    }

    private void UpdatePrimaryFlags()
    {
        foreach (var assignment in Assignments)
        {
            // With no primary selected, a flag is true only for an assignment whose MonitorId is
            // also null.
            assignment.IsPrimary = string.Equals(
                assignment.MonitorId,
                selectedPrimary?.MonitorId,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    public void SyncToModel()
    {
        // A blank or whitespace name becomes the translated "NewPreset" text; any other name is
        // trimmed.
        Model.Name = string.IsNullOrWhiteSpace(Name) ? Localizer.Translate("NewPreset") : Name.Trim();
        if (needsModelSync)
        {
            // The flag is cleared even if committing throws, and this path skips SyncAssignments.
            try { CommitViewModelEdits(); }
            finally { needsModelSync = false; }
            return;
        }
        SyncAssignments();
    }
}
