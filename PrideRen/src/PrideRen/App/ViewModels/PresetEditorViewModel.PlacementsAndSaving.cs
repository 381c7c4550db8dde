/*
 * Manages the preset's window placements and writes the per-monitor editors back into the preset's
 * assignment list. Captured windows are merged into Model.WindowPlacements by executable path.
 * RebuildWindowPlacements then repairs legacy identities and creates one editor per placement,
 * each given callbacks to remove itself or raise the summary properties. SaveAssignments rebuilds
 * Model.Assignments from every monitor editor, adding and removing entries.
 * ApplyViewModelsToPreset only updates values in entries that already exist. Both replace the
 * primary display entry when the preset has one.
 */
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns how many captured windows were stored or updated, and returns 0 for null or empty
    /// input without rebuilding or raising anything. A match only gets a new display and zone: its
    /// identity fields and LaunchIfMissing stay as they were.
    /// </summary>
    public int CaptureOpenWindows(IReadOnlyList<CapturedWindowPlacement> captured)
    {
        if (captured is null || captured.Count == 0) return 0;
        // A loaded model can carry a null list, and both the lookup and Add below need it to
        // exist.
        Model.WindowPlacements ??= [];

        var captureCount = 0;
        foreach (var capturedPlacement in captured)
        {
            // Strings compared with == are ordinal and case-sensitive. If two captures share a
            // path in one call, the second updates the entry the first one added, and both are
            // counted.
            var existing = Model.WindowPlacements.FirstOrDefault(placement => placement.ExecutablePath == capturedPlacement.Identity.ExecutablePath);
            if (existing is not null)
            {
                existing.DisplayStableId = capturedPlacement.DisplayStableId;
                // Unknown zones fall back to the full work area, both here and for new entries.
                existing.Zone = WindowPlacementZones.IsKnown(capturedPlacement.Zone) ? capturedPlacement.Zone : WindowPlacementZones.FullWorkArea;
                captureCount++;
                continue;
            }

            var identity = capturedPlacement.Identity;
            // Only the fields of the identity's own kind are filled and the rest stay null, so an
            // exact-path identity gets neither an AUMID nor an install root.
            Model.WindowPlacements.Add(new WindowPlacement
            {
                ExecutablePath = identity.ExecutablePath,
                IdentityKind = identity.Kind,
                ApplicationUserModelId = identity.Kind == WindowPlacementIdentityKind.PackagedAumid ? identity.ApplicationUserModelId : null,
                VersionedInstallRoot = identity.Kind == WindowPlacementIdentityKind.VersionedInstall ? identity.InstallRoot : null,
                ExecutableName = identity.Kind == WindowPlacementIdentityKind.VersionedInstall ? identity.ExecutableName : null,
                ApplicationName = capturedPlacement.ApplicationName,
                DisplayStableId = capturedPlacement.DisplayStableId,
                Zone = WindowPlacementZones.IsKnown(capturedPlacement.Zone) ? capturedPlacement.Zone : WindowPlacementZones.FullWorkArea,
                LaunchIfMissing = false
            });
            captureCount++;
        }

        if (captureCount == 0) return 0;
        // Editors wrap the model objects, so new entries only appear once the editor list is
        // rebuilt. Expanding the section makes them visible.
        RebuildWindowPlacements();
        IsWindowManagementExpanded = true;
        RaiseAllChanged();
        return captureCount;
    }

    /// <summary>
    /// Re-raises the labels and messages that are built from localized text; each placement editor
    /// refreshes its own properties.
    /// </summary>
    public void RefreshLocalization()
    {
        Hotkey.RefreshLocalization();
        Raise(nameof(PrimaryLabel));
        Raise(nameof(WindowManagementAvailabilityMessage));
        foreach (var placement in WindowPlacements) placement.RefreshAll();
    }

    private void RebuildWindowPlacements()
    {
        Model.WindowPlacements ??= [];
        // Repair runs before the editors are created, because the editors would otherwise wrap and
        // show the old path and identity kind.
        var migratedPackagedIdentity = TryRepairLegacyIdentities();
        WindowPlacements.Clear();
        // Clearing and re-adding keeps the editor order the same as the model order.
        foreach (var placement in Model.WindowPlacements) WindowPlacements.Add(CreateWindowPlacementEditor(placement));
        Raise(nameof(HasWindowPlacements));
        Raise(nameof(WindowPlacementSummary));
        Raise(nameof(WindowManagementAvailabilityMessage));
        Raise(nameof(WindowPlacementSettingsDescription));
        // A repair changed stored data, so every property is raised rather than just the placement
        // summaries.
        if (migratedPackagedIdentity) RaiseAllChanged();
    }

    /// <summary>
    /// Returns true only if at least one exact-path placement without typed identity fields was
    /// converted to a packaged identity. With no provider, or no such placement, the provider is
    /// not called. If the provider throws, nothing is changed and false is returned.
    /// </summary>
    private bool TryRepairLegacyIdentities()
    {
        if (WindowApplicationProcessProvider is null || !Model.WindowPlacements.Any(placement => placement.IdentityKind == WindowPlacementIdentityKind.ExactPath && !placement.HasTypedIdentityFields))
            return false;
        IReadOnlyList<ApplicationCandidate> candidates;
        try { candidates = WindowApplicationProcessProvider.GetWindowPlacementRepairCandidates(); }
        catch { return false; }
        var appX = candidates.Select(candidate => candidate.Identity).ToArray();
        var migrated = false;
        foreach (var placement in Model.WindowPlacements)
        {
            if (placement.IdentityKind != WindowPlacementIdentityKind.ExactPath || placement.HasTypedIdentityFields) continue;
            // Placements that no candidate matches stay exact-path entries.
            if (!WindowPlacementIdentity.TryRepairLegacyPackagedIdentity(placement.ExecutablePath, appX, out var repaired)) continue;
            placement.IdentityKind = WindowPlacementIdentityKind.PackagedAumid;
            placement.ExecutablePath = repaired.ExecutablePath;
            placement.ApplicationUserModelId = repaired.ApplicationUserModelId;
            // Clearing the versioned-install fields leaves only the packaged fields set, as a new
            // packaged capture would have.
            placement.VersionedInstallRoot = null;
            placement.ExecutableName = null;
            migrated = true;
        }
        return migrated;
    }

    private WindowPlacementEditorViewModel CreateWindowPlacementEditor(WindowPlacement placement)
    {
        // The display-choice callback is a closure over the placement, so each call reflects its
        // current DisplayStableId. The last callback raises only the summary properties, while
        // RaiseAllChanged is passed separately for full refreshes.
        return new WindowPlacementEditorViewModel(
            placement,
            () => BuildDisplayChoices(placement.DisplayStableId),
            RemoveWindowPlacement,
            RaiseAllChanged,
            () =>
            {
                Raise(nameof(HasWindowPlacements));
                Raise(nameof(WindowPlacementSummary));
                Raise(nameof(WindowManagementAvailabilityMessage));
                Raise(nameof(WindowPlacementSettingsDescription));
            });
    }

    /// <summary>
    /// Removes the same model instance from the preset and its editor from the list, then raises
    /// the summaries.
    /// </summary>
    private void RemoveWindowPlacement(WindowPlacementEditorViewModel placement)
    {
        Model.WindowPlacements.Remove(placement.Model);
        WindowPlacements.Remove(placement);
        Raise(nameof(HasWindowPlacements));
        Raise(nameof(WindowPlacementSummary));
        Raise(nameof(WindowManagementAvailabilityMessage));
        Raise(nameof(WindowPlacementSettingsDescription));
        RaiseAllChanged();
    }

    private void ReloadWindowPlacements()
    {
        // Each editor rebuilds its display list through the callback given in
        // CreateWindowPlacementEditor.
        foreach (var placement in WindowPlacements) placement.RefreshDisplays();
    }

    /// <summary>
    /// Combines saved monitor profiles, current monitor editors and the placement's own stored ID
    /// into one choice per ID, compared case-insensitively. A choice is available only if a current
    /// editor has that ID. Example: profile A has only a manufacturer "X", so it is labelled "X".
    /// If an editor for A is named "Left", it becomes "Left" and available. An unknown stored ID
    /// "B" is shown as "B", unavailable, and sorted after the available ones.
    /// </summary>
    private IReadOnlyList<WindowPlacementDisplayChoice> BuildDisplayChoices(string? displayStableId)
    {
        var capturedIds = monitorEditors.Select(choice => choice.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var knownLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in monitorProfiles)
        {
            if (string.IsNullOrWhiteSpace(profile.StableId)) continue;
            // Label candidates are tried in this order: custom name, friendly name, product code,
            // manufacturer, then the ID itself.
            knownLabels[profile.StableId] = SettingsViewModel.FirstNonEmpty([profile.CustomName, profile.LastKnownFriendlyName, profile.ProductCode, profile.Manufacturer, profile.StableId]);
        }

        // Keep the best current label for a display ID.
        foreach (var choice in monitorEditors) knownLabels[choice.Id] = choice.DisplayName;
        // Keeps a stored display that is no longer known selectable, so the placement's current
        // choice is not lost from the list.
        if (!string.IsNullOrWhiteSpace(displayStableId) && !knownLabels.ContainsKey(displayStableId!)) knownLabels[displayStableId!] = displayStableId!;

        return knownLabels
            .Select(pair => new WindowPlacementDisplayChoice(pair.Key, pair.Value, capturedIds.Contains(pair.Key)))
            .OrderByDescending(choice => choice.IsAvailable)
            .ThenBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Works on a copy and assigns it back at the end, so Model.Assignments is replaced in one
    /// step. Entries for monitors without an editor pass through untouched.
    /// </summary>
    private void SaveAssignments()
    {
        var assignments = Model.Assignments.ToList();
        foreach (var editor in GetAllAssignmentViewModels())
        {
            var choice = monitorEditors.FirstOrDefault(monitor => monitor.Id.Equals(editor.MonitorId, StringComparison.OrdinalIgnoreCase));
            // Input counts as supported when the editor offers a coded input and the monitor is
            // either absent or reports input-source support. This keeps inputs for disconnected
            // monitors saved.
            var supportsInput = editor.Choices.Any(input => input.Code is not null) && (choice is null || choice.Snapshot.Capabilities.SupportsInputSource);

            SetHardwareAssignment(assignments, editor.MonitorId, supportsInput, editor.Selected?.Code,
                (Func<InputAssignment, bool>)(assignment => true),
                code => new InputAssignment { Target = CreateDisplaysTarget(editor.MonitorId), Input = code },
                (assignment, code) => assignment.Input = code);

            foreach (var feature in editor.Features)
            {
                // Feature code 0x10 is stored as a BrightnessAssignment and never as a generic VCP
                // entry; a disabled feature passes null.
                if (feature.Code == 0x10)
                {
                    SetHardwareAssignment(assignments, editor.MonitorId, true, feature.IsEnabled ? feature.Value : (uint?)null,
                        (Func<BrightnessAssignment, bool>)(assignment => true),
                        value => new BrightnessAssignment { Target = CreateDisplaysTarget(editor.MonitorId), Percentage = value },
                        (assignment, value) => assignment.Percentage = value);
                    continue;
                }

                // Both continuous and legacy VCP entries for this display and code are collected,
                // so either form is found.
                var current = assignments.Where(assignment => MatchesDisplayId(assignment, editor.MonitorId) && assignment switch
                {
                    VcpContinuousAssignment vcp => vcp.Code == feature.Code,
                    LegacyVcpAssignment legacyVcp => legacyVcp.Code == feature.Code,
                    _ => false
                }).ToList();
                // A disabled feature removes every matching entry for this display.
                if (!feature.IsEnabled)
                {
                    foreach (var old in current) assignments.Remove(old);
                    continue;
                }

                // The last match is kept and earlier duplicates are removed. For example, two
                // entries for the same code become one, which receives the editor's value.
                var canonical = (PresetAssignment?)current.LastOrDefault();
                foreach (var old in current.Where(old => !ReferenceEquals(old, canonical))) assignments.Remove(old);
                switch (canonical)
                {
                    case VcpContinuousAssignment continuous: continuous.Percentage = feature.Value; break;
                    case LegacyVcpAssignment legacy: legacy.Value = feature.Value; break;
                    // With no existing entry a continuous one is created, so legacy entries are
                    // only ever updated here, never added.
                    default: assignments.Add(new VcpContinuousAssignment { Target = CreateDisplaysTarget(editor.MonitorId), Code = feature.Code, Percentage = feature.Value }); break;
                }
            }

            SetHardwareAssignment(assignments, editor.MonitorId, editor.SupportsDisplayScale, (uint?)editor.SelectedScale?.Percentage,
                (Func<ScaleAssignment, bool>)(assignment => true),
                percentage => new ScaleAssignment { Target = CreateDisplaysTarget(editor.MonitorId), Percentage = percentage },
                (assignment, percentage) => assignment.Percentage = percentage);

            // A resolution counts only when both width and height are set.
            var resolution = editor.SelectedResolution is { Width: { } width, Height: { } height } ? new ScreenResolution(width, height) : null;
            // If the editor does not support resolution, existing resolution entries are left as
            // they are.
            if (editor.SupportsResolution)
            {
                var current = assignments.OfType<ResolutionAssignment>().Where(assignment => MatchesDisplayId(assignment, editor.MonitorId)).ToList();
                if (resolution is null) foreach (var old in current) assignments.Remove(old);
                else
                {
                    var canonical = current.LastOrDefault();
                    foreach (var old in current.Where(old => !ReferenceEquals(old, canonical))) assignments.Remove(old);
                    if (canonical is null) assignments.Add(new ResolutionAssignment { Target = CreateDisplaysTarget(editor.MonitorId), Resolution = resolution });
                    else canonical.Resolution = resolution;
                }
            }

            SetHardwareAssignment(assignments, editor.MonitorId, editor.SupportsRefreshRate, editor.SelectedRefreshRate?.Hertz,
                (Func<RefreshAssignment, bool>)(assignment => true),
                hertz => new RefreshAssignment { Target = CreateDisplaysTarget(editor.MonitorId), Hertz = hertz },
                (assignment, hertz) => assignment.Hertz = hertz);
        }

        // All primary entries are removed and at most one is added back: the selected choice
        // first, then the stored ID. If both are null, the preset ends with none.
        if (hasPrimaryDisplay)
        {
            assignments.RemoveAll(assignment => assignment is PrimaryDisplayAssignment);
            var monitorId = SelectedPrimary?.MonitorId ?? primaryDisplayId;
            if (monitorId is not null)
                assignments.Add(new PrimaryDisplayAssignment { Target = CreateDisplaysTarget(monitorId) });
        }
        Model.Assignments = assignments;
    }

    private static DisplaysTarget CreateDisplaysTarget(string displayId) => new() { DisplayIds = [displayId] };

    /// <summary>
    /// Copies editor values into existing entries without adding or removing any, except the
    /// primary display entry. Only entries aimed at exactly one display with an editor are touched.
    /// When the editor has no value, or the feature is disabled, the entry keeps its old value
    /// instead of being removed as in SaveAssignments.
    /// </summary>
    private void ApplyViewModelsToPreset()
    {
        var monitorIds = GetAllAssignmentViewModels().Select(editor => editor.MonitorId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var assignments = Model.Assignments.ToList();
        foreach (var assignment in assignments)
        {
            if (!IsInDisplaySet(assignment, monitorIds)) continue;
            if (assignment.Target is not DisplaysTarget { DisplayIds.Length: 1 } displays) continue;
            var editor = FindAssignmentViewModel(displays.DisplayIds[0]); if (editor is null) continue;
            switch (assignment)
            {
                case InputAssignment input when editor.Selected?.Code is { } code: input.Input = code; break;
                case BrightnessAssignment brightness: if (editor.Features.FirstOrDefault(feature => feature.Code == 0x10) is { IsEnabled: true } brightnessFeature) brightness.Percentage = brightnessFeature.Value; break;
                case LegacyVcpAssignment legacy when editor.Features.FirstOrDefault(feature => feature.Code == legacy.Code) is { IsEnabled: true } legacyFeature: legacy.Value = legacyFeature.Value; break;
                case VcpContinuousAssignment continuous when editor.Features.FirstOrDefault(feature => feature.Code == continuous.Code) is { IsEnabled: true } continuousFeature: continuous.Percentage = continuousFeature.Value; break;
                case ScaleAssignment scale when editor.SelectedScale?.Percentage is { } percentage: scale.Percentage = percentage; break;
                case ResolutionAssignment resolution when editor.SelectedResolution is { Width: { } width, Height: { } height }: resolution.Resolution = new ScreenResolution(width, height); break;
                case RefreshAssignment refresh when editor.SelectedRefreshRate?.Hertz is { } hertz: refresh.Hertz = hertz; break;
            }
        }
        if (hasPrimaryDisplay)
        {
            assignments.RemoveAll(assignment => assignment is PrimaryDisplayAssignment);
            var monitorId = SelectedPrimary?.MonitorId ?? primaryDisplayId;
            if (monitorId is not null)
                assignments.Add(new PrimaryDisplayAssignment { Target = new DisplaysTarget { DisplayIds = [monitorId] } });
        }
        Model.Assignments = assignments;
    }

    /// <summary>
    /// Merges the visible editors with the parked ones. Where both exist for the same monitor,
    /// compared case-insensitively, the one from Assignments wins because it comes first.
    /// </summary>
    private IReadOnlyList<PresetAssignmentViewModel> GetAllAssignmentViewModels() => Assignments.Concat(targetlessAssignments.Values)
        .GroupBy(assignment => assignment.MonitorId, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();

    private PresetAssignmentViewModel? FindAssignmentViewModel(string displayId)
    {
        // Uses the same precedence as GetAllAssignmentViewModels: Assignments before the parked ones.
        return FindAssignmentByMonitor(displayId)
            ?? (targetlessAssignments.TryGetValue(displayId, out var editor) ? editor : null);
    }

    /// <summary>
    /// The ID is kept even if no choice matches it, in which case the selected choice is null. Save
    /// and apply then fall back to the stored ID.
    /// </summary>
    private void SetPrimaryDisplay(string? storedMonitorId)
    {
        primaryDisplayId = storedMonitorId;
        selectedPrimaryChoice = PrimaryChoices.FirstOrDefault(choice => string.Equals(choice.MonitorId, primaryDisplayId, StringComparison.OrdinalIgnoreCase));
        UpdatePrimaryFlags();
        Raise(nameof(PrimaryChoiceNote));
    }
}
