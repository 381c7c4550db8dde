/*
 * Manages the preset editor's per-monitor assignment rows. It keeps the row collection in step
 * with snapshots and attaches or detaches change handlers on each row and its features. It tracks
 * per-monitor side state: parked overrides, the setting being edited, and known ids. It also
 * refreshes stored assignments from the monitors' live values, or captures a full initial state
 * into an empty preset, and writes edits back through SyncToModel. The needsModelSync flag links
 * these paths: live capture sets it so the next sync applies the view models to the preset, and
 * NotifyChanged clears it after a manual edit. Window placements built from automation triggers
 * are added here too.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Strings = PrideRen.App.Localization.StringCatalog;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Projects each assignment for the monitor to a key/value pair through FeatureValue and drops
    /// key zero. Duplicate keys keep the last value, so pairs (5, 3) then (5, 7) yield 5 → 7.
    /// </summary>
    private IReadOnlyDictionary<byte, uint> BuildInputCodeMap(string monitorId)
    {
        return Model.Assignments
            .Where(a => MatchesDisplayId(a, monitorId))
            .Select(FeatureValue)
            .Where(pair => pair.Key != 0)
            .GroupBy(pair => pair.Key)
            .ToDictionary(group => group.Key, group => group.Last().Value);
    }

    /// <summary>
    /// Overrides whose monitor is in the list are not touched here, and nothing is subscribed; ids
    /// are compared ignoring case.
    /// </summary>
    private void AddMissingAssignments(IReadOnlyDictionary<string, PresetAssignmentViewModel> overrides, IReadOnlyCollection<MonitorEditorViewModel> monitors)
    {
        // Overrides for monitors absent from the given list are parked in
        // targetlessAssignments, keyed by monitor id, replacing any earlier entry.
        HashSet<string> membership = monitors.Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (monitorId, assignment) in overrides)
        {
            if (!membership.Contains(monitorId))
            {
                targetlessAssignments[monitorId] = assignment;
            }
        }
    }

    /// <summary>
    /// Known ids are the union of profile stable ids, the single display id of each one-display
    /// model target, and the editor ids, all compared ignoring case. Parked entries outside that
    /// set are dropped and unsubscribed.
    /// </summary>
    private void RemoveOrphanedAssignments()
    {
        var membership = monitorProfiles.Select(d => d.StableId)
            .Concat(Model.Assignments.Select(a => a.Target).OfType<DisplaysTarget>().Where(t => t.DisplayIds is { Length: 1 }).Select(t => t.DisplayIds[0]))
            .Concat(monitorEditors.Select(m => m.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The keys are copied first because entries are removed from the dictionary inside the
        // loop.
        foreach (string monitorId in targetlessAssignments.Keys.ToArray())
        {
            if (!membership.Contains(monitorId) && targetlessAssignments.Remove(monitorId, out PresetAssignmentViewModel? removedAssignment))
            {
                UnsubscribeAssignment(removedAssignment);
            }
        }
    }

    /// <summary>
    /// Uses the same union of known ids as RemoveOrphanedAssignments and trims both sets down to
    /// ids still in it.
    /// </summary>
    private void PruneKnownKeys()
    {
        HashSet<string> membership = monitorProfiles.Select(d => d.StableId)
            .Concat(Model.Assignments.Select(a => a.Target).OfType<DisplaysTarget>().Where(t => t.DisplayIds is { Length: 1 }).Select(t => t.DisplayIds[0]))
            .Concat(monitorEditors.Select(m => m.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        inputSourceTargets.RemoveWhere(id => !membership.Contains(id));
        knownProfileKeys.RemoveWhere(id => !membership.Contains(id));
    }

    private void RefreshSavedSettings()
    {
        // Records, for each target, the last setting currently in edit mode as an
        // assignment-and-kind pair so ActivateSavedSetting can reselect it later.
        foreach (PresetTargetEditorViewModel target in Targets)
        {
            PresetSettingEditorViewModel? setting = target.Settings.LastOrDefault(s => s.IsEditing);
            if (setting is null)
            {
                // The saved entry is dropped only for connected targets, so a disconnected monitor
                // keeps its selection until it appears again.
                if (target.IsConnected)
                {
                    savedSettingsByMonitor.Remove(target.MonitorId);
                }

                continue;
            }

            savedSettingsByMonitor[target.MonitorId] = new AssignmentSettingKey(setting.Assignment, setting.Kind);
        }
    }

    private void ActivateSavedSetting(PresetTargetEditorViewModel target)
    {
        // Nothing was saved for this monitor, so the current edit state is left alone.
        if (!savedSettingsByMonitor.TryGetValue(target.MonitorId, out AssignmentSettingKey? saved))
        {
            return;
        }

        // A saved pair without an assignment matches the first setting of that kind; otherwise
        // both kind and assignment must match.
        PresetSettingEditorViewModel? selected = saved.Assignment is null
            ? target.Settings.FirstOrDefault(s => s.Kind == saved.Kind)
            : target.Settings.FirstOrDefault(s => s.Kind == saved.Kind && s.Assignment == saved.Assignment);
        if (selected is null)
        {
            // A saved entry that no longer matches is discarded only while the target is
            // connected.
            if (target.IsConnected)
            {
                savedSettingsByMonitor.Remove(target.MonitorId);
            }

            return;
        }

        // A matching setting that cannot be edited keeps its saved entry but is not switched into
        // edit mode.
        if (selected.CanEdit)
        {
            selected.SetEditing(true);
        }
    }

    /// <summary>Aligns the assignment rows with the given snapshot while keeping existing instances.</summary>
    private void ReorderAssignments(IReadOnlyList<PresetAssignmentViewModel> snapshot)
    {
        // The first pass removes rows absent from the snapshot, walking backwards so RemoveAt does
        // not shift indexes still to be visited.
        HashSet<PresetAssignmentViewModel> savedSet = snapshot.ToHashSet();
        for (int index = Assignments.Count - 1; index >= 0; index--)
        {
            if (!savedSet.Contains(Assignments[index]))
            {
                Assignments.RemoveAt(index);
            }
        }

        // The second pass fixes positions one by one: rows new to the collection are inserted and
        // subscribed, and existing ones are moved. For rows [A, B, C] and snapshot [C, A], B is
        // removed to give [A, C], then C moves from 1 to 0 and A is already at 1.
        for (int target = 0; target < snapshot.Count; target++)
        {
            PresetAssignmentViewModel assignment = snapshot[target];
            int current = Assignments.IndexOf(assignment);
            if (current < 0)
            {
                Assignments.Insert(target, assignment);
                SubscribeAssignment(assignment);
            }
            else if (current != target)
            {
                // Move keeps the existing row instance instead of re-inserting it.
                Assignments.Move(current, target);
            }
        }
    }

    /// <summary>Observes an assignment and its features for changes.</summary>
    private void SubscribeAssignment(PresetAssignmentViewModel assignment)
    {
        // The set guards against double subscription: an assignment that is already present
        // returns here with its handlers unchanged.
        if (!pendingAssignments.Add(assignment))
        {
            return;
        }

        // The lambda is stored so that UnsubscribeAssignment can remove this exact delegate
        // instance; a fresh lambda would not detach it.
        PropertyChangedEventHandler propertyHandler = (_, e) => OnAssignmentPropertyChanged(assignment, e);
        assignmentPropertyHandlers[assignment] = propertyHandler;
        assignment.PropertyChanged += propertyHandler;

        // The per-assignment dictionary is registered before any feature is subscribed, because
        // SubscribeFeature reads it with the indexer.
        var featureHandlers = new Dictionary<PresetFeatureViewModel, PropertyChangedEventHandler>();
        featurePropertyHandlers[assignment] = featureHandlers;
        foreach (PresetFeatureViewModel feature in assignment.Features)
        {
            SubscribeFeature(assignment, feature);
        }

        NotifyCollectionChangedEventHandler collectionHandler = (_, e) =>
        {
            // A Reset event lists no old items, so every tracked feature is detached and the
            // current Features are subscribed again from scratch.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // The keys are copied because UnsubscribeFeature removes them from this dictionary
                // during the loop.
                foreach (PresetFeatureViewModel stale in featureHandlers.Keys.ToArray())
                {
                    UnsubscribeFeature(assignment, stale);
                }

                foreach (PresetFeatureViewModel feature in assignment.Features)
                {
                    SubscribeFeature(assignment, feature);
                }

                return;
            }

            // Old items are detached before new ones are attached, so a Move that lists the same
            // feature in both ends up subscribed once.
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
        };
        assignmentCollectionHandlers[assignment] = collectionHandler;
        assignment.Features.CollectionChanged += collectionHandler;
    }

    private void SubscribeFeature(PresetAssignmentViewModel assignment, PresetFeatureViewModel feature)
    {
        // The indexer expects SubscribeAssignment to have registered this assignment's dictionary
        // already.
        Dictionary<PresetFeatureViewModel, PropertyChangedEventHandler> handlers = featurePropertyHandlers[assignment];
        if (handlers.ContainsKey(feature))
        {
            return;
        }

        // Features use the method group directly, so OnAssignmentPropertyChanged receives the
        // feature rather than the owning assignment as sender. The delegate is kept so the same
        // instance can be removed later.
        PropertyChangedEventHandler handler = OnAssignmentPropertyChanged;
        handlers[feature] = handler;
        feature.PropertyChanged += handler;
    }

    private void UnsubscribeFeature(PresetAssignmentViewModel assignment, PresetFeatureViewModel feature)
    {
        // Returns quietly when the assignment is not subscribed or the feature was never tracked.
        if (!featurePropertyHandlers.TryGetValue(assignment, out Dictionary<PresetFeatureViewModel, PropertyChangedEventHandler>? handlers) ||
            !handlers.Remove(feature, out PropertyChangedEventHandler? handler))
        {
            return;
        }

        feature.PropertyChanged -= handler;
    }

    private void UnsubscribeAssignment(PresetAssignmentViewModel assignment)
    {
        // Teardown runs only for assignments that SubscribeAssignment registered, and only once
        // each.
        if (!pendingAssignments.Remove(assignment))
        {
            return;
        }

        if (assignmentPropertyHandlers.Remove(assignment, out PropertyChangedEventHandler? propertyHandler))
        {
            assignment.PropertyChanged -= propertyHandler;
        }

        if (assignmentCollectionHandlers.Remove(assignment, out NotifyCollectionChangedEventHandler? featureCollectionHandler))
        {
            assignment.Features.CollectionChanged -= featureCollectionHandler;
        }

        // Every feature handler still tracked for the assignment is detached before its dictionary
        // is discarded.
        if (featurePropertyHandlers.Remove(assignment, out Dictionary<PresetFeatureViewModel, PropertyChangedEventHandler>? featureHandlers))
        {
            foreach ((PresetFeatureViewModel feature, PropertyChangedEventHandler handler) in featureHandlers)
            {
                feature.PropertyChanged -= handler;
            }
        }
    }

    /// <summary>Loads a full current-state snapshot when the preset has no stored assignments.</summary>
    private void UpdateLiveState()
    {
        // An empty preset takes a full snapshot of current state; otherwise only the stored
        // assignments are refreshed.
        if (Model.Assignments.Count == 0)
        {
            CaptureInitialState();
            return;
        }

        CaptureLiveValues();
    }

    /// <summary>Captures the current state of every monitor into an empty preset.</summary>
    private void CaptureInitialState()
    {
        // Clearing the flag first makes the SyncToModel call below take the SaveAssignments path.
        needsModelSync = false;
        foreach (PresetAssignmentViewModel assignment in Assignments)
        {
            assignment.CaptureCurrentState();
        }

        hasPrimaryDisplay = true;
        // Falls back to the first choice, so PrimaryChoices must hold at least one entry.
        SelectedPrimary = PrimaryChoices.FirstOrDefault(HasPrimaryDisplayChoice) ?? PrimaryChoices[0];
        RemovePrimaryAssignments();
        SyncToModel();
        CaptureDisplayEffects();
        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>Refreshes single-display assignments from the monitors' current values.</summary>
    private void CaptureLiveValues()
    {
        // NotifyChanged reads this flag and keeps needsModelSync while it is set, since the Apply
        // calls below may raise change notifications.
        isCapturingLiveState = true;
        try
        {
            // Iterates over a copy of the model list, so changes made to it during the loop do not
            // disturb enumeration.
            foreach (PresetAssignment assignment in Model.Assignments.ToArray())
            {
                if (assignment is PrimaryDisplayAssignment)
                {
                    continue;
                }

                // Only assignments aimed at exactly one display are refreshed from live values.
                if (assignment.Target is not DisplaysTarget { DisplayIds.Length: 1 } target ||
                    FindAssignmentByMonitor(target.DisplayIds[0]) is not { } existing)
                {
                    continue;
                }

                // The editor may be missing. The HDR, saturation and gamma cases then match
                // nothing and those assignments keep their stored values.
                MonitorEditorViewModel? monitor = FindMonitorEditor(target.DisplayIds[0]);

                switch (assignment)
                {
                    case InputAssignment input:
                        // Each case writes the live value into the model assignment and pushes the
                        // same value into the row. When no reliable reading exists, both are left
                        // unchanged.
                        if (existing.TryGetReliableCurrentInput(out byte inputValue))
                        {
                            input.Input = inputValue;
                            existing.ApplyCapturedInput(inputValue);
                        }

                        break;
                    case BrightnessAssignment brightness:
                        // Brightness prefers the value from brightnessReader and falls back to a
                        // reliable reading of feature 0x10 only when the reader is absent or
                        // returns null.
                        if (brightnessReader?.Invoke(existing.MonitorId) is { } expectedBrightness)
                        {
                            brightness.Percentage = expectedBrightness;
                            existing.ApplyCapturedFeature(0x10, expectedBrightness);
                        }
                        else if (existing.TryGetReliableCurrentFeature(0x10, out uint value))
                        {
                            brightness.Percentage = value;
                            existing.ApplyCapturedFeature(0x10, value);
                        }

                        break;
                    case LegacyVcpAssignment legacy:
                        if (existing.TryGetReliableCurrentFeature(legacy.Code, out uint legacyValue))
                        {
                            legacy.Value = legacyValue;
                            existing.ApplyCapturedFeature(legacy.Code, legacyValue);
                        }

                        break;
                    case VcpContinuousAssignment vcp:
                        if (existing.TryGetReliableCurrentFeature(vcp.Code, out uint vcpValue))
                        {
                            vcp.Percentage = vcpValue;
                            existing.ApplyCapturedFeature(vcp.Code, vcpValue);
                        }

                        break;
                    // The when guards mean a null current value matches no case, so the switch
                    // leaves the assignment as stored.
                    case ScaleAssignment scale when existing.CurrentScale is { } percentage:
                        scale.Percentage = percentage;
                        existing.ApplyCapturedScale(percentage);
                        break;
                    case ResolutionAssignment resolution when existing.CurrentResolution is { } current:
                        resolution.Resolution = current;
                        existing.ApplyCapturedResolution(current);
                        break;
                    case RefreshAssignment refresh when existing.CurrentRefreshRate is { } hertz:
                        refresh.Hertz = hertz;
                        existing.ApplyCapturedRefreshRate(hertz);
                        break;
                    // HDR is captured only when the monitor reports it as supported and not
                    // force-disabled. This case and the two below update the model but not the
                    // row.
                    case HdrAssignment hdr when
                        monitor?.ReliableHdrState is { IsSupported: true, IsForceDisabled: false } hdrState:
                        hdr.Enabled = hdrState.IsEnabled;
                        break;
                    case SaturationAssignment saturation when monitor?.ConfirmedSaturationPercentage is { } saturationPercentage:
                        saturation.Percentage = saturationPercentage;
                        break;
                    case GammaAssignment gamma when monitor?.ConfirmedSoftwareGammaFactor is { } gammaFactor:
                        gamma.Factor = gammaFactor;
                        break;
                }
            }

            // Only primary-display assignments aimed at exactly one display are considered for
            // retargeting.
            PrimaryDisplayAssignment[] primaries =
                Model.Assignments.OfType<PrimaryDisplayAssignment>()
                    .Where(p => p.Target is DisplaysTarget { DisplayIds.Length: 1 })
                    .ToArray();
            // Distinct ids of rows flagged as primary, ignoring case. Two flagged monitors, or
            // none, leave the primary assignment where it is.
            string[] primaryMonitorIds = Assignments.Where(a => a.IsPrimary)
                .Select(a => a.MonitorId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Retarget the primary assignment only when exactly one monitor is flagged as primary.
            if (primaries.Length == 1 && primaryMonitorIds.Length == 1)
            {
                PrimaryDisplayAssignment singlePrimary = primaries[0];
                singlePrimary.Target = new DisplaysTarget { DisplayIds = [primaryMonitorIds[0]] };
                SetPrimaryDisplay(primaryMonitorIds[0]);
            }
        }
        finally
        {
            // Runs even if a case throws: capture mode always ends and needsModelSync is set, so
            // the next SyncToModel applies the view models.
            isCapturingLiveState = false;
            needsModelSync = true;
        }

        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>Notifies the observer of a manual change and cancels the pending model synchronization.</summary>
    private void NotifyChanged(string? monitorId = null)
    {
        // The observer is told about every change, including those raised during capture or
        // monitor application; only the flag reset is gated.
        manualAssignmentObserver?.Invoke(monitorId);
        if (!isCapturingLiveState && !isApplyingMonitors)
        {
            needsModelSync = false;
        }
    }

    private PresetAssignmentViewModel? FindAssignmentByMonitor(string monitorId)
    {
        // Returns the first row whose monitor id matches ignoring case, or null.
        return Assignments.FirstOrDefault(assignment => string.Equals(assignment.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase));
    }

    private MonitorEditorViewModel? FindMonitorEditor(string monitorId)
    {
        return monitorEditors.FirstOrDefault(editor => string.Equals(editor.Id, monitorId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds or updates HDR, saturation and gamma assignments from each monitor's confirmed state.</summary>
    private void CaptureDisplayEffects()
    {
        // Each monitor contributes at most one HDR, one saturation and one gamma assignment. Gamma
        // must also pass SoftwareGammaMath.IsValidFactor.
        foreach (MonitorEditorViewModel monitor in monitorEditors)
        {
            if (monitor.ReliableHdrState is { IsSupported: true, IsForceDisabled: false } hdrState)
            {
                UpsertConnectorAssignment<HdrAssignment>(
                    monitor.Id,
                    () => new HdrAssignment { Enabled = hdrState.IsEnabled },
                    a => a.Enabled = hdrState.IsEnabled);
            }

            if (monitor.ConfirmedSaturationPercentage is { } saturationPercentage)
            {
                UpsertConnectorAssignment<SaturationAssignment>(
                    monitor.Id,
                    () => new SaturationAssignment { Percentage = saturationPercentage },
                    a => a.Percentage = saturationPercentage);
            }

            if (monitor.ConfirmedSoftwareGammaFactor is { } gammaFactor &&
                SoftwareGammaMath.IsValidFactor(gammaFactor))
            {
                UpsertConnectorAssignment<GammaAssignment>(
                    monitor.Id,
                    () => new GammaAssignment { Factor = gammaFactor },
                    a => a.Factor = gammaFactor);
            }
        }
    }

    private void RemovePrimaryAssignments()
    {
        Model.Assignments.RemoveAll(IsAssignmentApplicable);
    }

    private void UpdatePrimaryFlags()
    {
        foreach (PresetAssignmentViewModel assignment in Assignments)
        {
            // Rows compare their monitor id with the selected choice's id, ignoring case. With no
            // selection the comparison is against null, so only a row whose id is also null stays
            // flagged.
            assignment.IsPrimary = string.Equals(assignment.MonitorId, selectedPrimaryChoice?.MonitorId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Writes the edited name and assignments into the preset model.</summary>
    public void SyncToModel()
    {
        // A blank or whitespace name falls back to the default preset name; otherwise surrounding
        // whitespace is trimmed.
        Model.Name = string.IsNullOrWhiteSpace(Name) ? Strings.PresetDefaultName : Name.Trim();
        if (needsModelSync)
        {
            try
            {
                // The flag is cleared even if applying throws, so later syncs take the
                // SaveAssignments path until a live capture sets it again.
                ApplyViewModelsToPreset();
            }
            finally
            {
                needsModelSync = false;
            }
        }
        else
        {
            SaveAssignments();
        }
    }

    /// <summary>
    /// Appends an automation trigger's executable path and friendly name to this preset's placement catalogue.
    /// </summary>
    /// <param name="trigger">The automation trigger supplying the path and name.</param>
    /// <returns><see langword="true"/> if placement was added; <see langword="false"/> if it already exists.</returns>
    public bool AddWindowPlacement(ApplicationAutomationTrigger trigger)
    {
        // In executable-path mode the trigger's configured path is used; in every other mode its
        // last known path is used.
        string executablePath = ApplicationAutomationMatcher.NormalizeExecutablePath(
            trigger.MatchMode == ApplicationMatchMode.ExecutablePath ? trigger.ExecutablePath : trigger.LastKnownPath);
        string aumid = WindowPlacementIdentity.NormalizeAumid(trigger.ApplicationUserModelId);
        // A trigger with neither a path nor an AUMID cannot identify an application, so nothing is
        // added.
        if (executablePath.Length == 0 && aumid.Length == 0)
        {
            return false;
        }

        WindowPlacementApplicationIdentity identity;
        // An AUMID takes precedence and yields a packaged identity that still carries the
        // normalized path and executable name.
        if (aumid.Length > 0)
        {
            identity = new WindowPlacementApplicationIdentity(
                WindowPlacementIdentityKind.PackagedAumid,
                executablePath,
                aumid,
                string.Empty,
                WindowPlacementIdentity.NormalizeExecutableName(executablePath));
        }
        else if (!WindowPlacementIdentity.TryCreateVersionedInstallIdentity(executablePath, out identity!, out _))
        {
            // When no versioned-install identity can be formed from the path, an exact-path
            // identity is used instead.
            identity = new WindowPlacementApplicationIdentity(
                WindowPlacementIdentityKind.ExactPath,
                executablePath,
                string.Empty,
                string.Empty,
                WindowPlacementIdentity.NormalizeExecutableName(executablePath));
        }

        // Skip applications that already have a placement in this preset.
        var existing = Model.WindowPlacements.Any(p => WindowPlacementApplicationIdentity.TryFrom(p, out var placed, out _) && placed.StableKey == identity.StableKey);
        if (existing)
        {
            return false;
        }

        // The new placement targets the first monitor editor, then the first profile, and falls
        // back to an empty id when neither exists.
        string monitorId = (monitorEditors.FirstOrDefault()?.Id) ?? (monitorProfiles.FirstOrDefault()?.StableId) ?? string.Empty;
        // Kind-specific fields are filled only for their own kind: the AUMID for packaged apps,
        // and the install root and executable name for versioned installs.
        var placement = new WindowPlacement
        {
            ExecutablePath = identity.ExecutablePath,
            IdentityKind = identity.Kind,
            ApplicationUserModelId = identity.Kind == WindowPlacementIdentityKind.PackagedAumid
                ? identity.ApplicationUserModelId : null,
            VersionedInstallRoot = identity.Kind == WindowPlacementIdentityKind.VersionedInstall ? identity.InstallRoot : null,
            ExecutableName = identity.Kind == WindowPlacementIdentityKind.VersionedInstall ? identity.ExecutableName : null,
            ApplicationName = string.IsNullOrWhiteSpace(trigger.DisplayName)
                ? System.IO.Path.GetFileNameWithoutExtension(executablePath)
                : trigger.DisplayName.Trim(),
            DisplayStableId = monitorId,
            Zone = WindowPlacementZones.FullWorkArea,
        };

        // The placement list is created on first use before the placement is added to both the
        // model and the editor rows.
        Model.WindowPlacements ??= [];
        Model.WindowPlacements.Add(placement);
        WindowPlacements.Add(CreateWindowPlacementEditor(placement));
        // These properties depend on the placement list, so they are raised along with the general
        // change notification.
        Raise(nameof(HasWindowPlacements));
        Raise(nameof(WindowPlacementSummary));
        Raise(nameof(WindowManagementAvailabilityMessage));
        Raise(nameof(WindowPlacementSettingsDescription));
        RaiseAllChanged();
        return true;
    }
}
