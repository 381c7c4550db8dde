/*
 * Keeps the preset model's assignment list and the per-monitor editor state in step, in both
 * directions. SyncAssignments rewrites the list from the editor controls, adding, updating or
 * dropping entries. CommitViewModelEdits only copies current values into entries that already
 * exist. RebuildTargets goes the other way: it groups the model's assignments into per-monitor
 * target editors, advanced targets and empty-state add options. Both writers end by replacing
 * Model.Assignments with a new list, and, when hasCapturedState is set, they replace every
 * primary-display entry with at most one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Works on a copy of Model.Assignments and assigns it back at the end. For each monitor,
    /// settings are matched by a single-display DisplaysTarget whose id equals the monitor id,
    /// ignoring case.
    /// </summary>
    private void SyncAssignments()
    {
        var replacements = Model.Assignments.ToList();

        foreach (var control in GetMergedAssignments())
        {
            // Null when the monitor has no live editor, for example when it only comes from a
            // saved profile.
            var snapshot = monitorEditors.FirstOrDefault(
                monitor => monitor.Id.Equals(control.MonitorId, StringComparison.OrdinalIgnoreCase));
            // Input is kept only when some choice has a non-zero code and the monitor is either
            // unknown to the editors or reports SupportsInputSource. For example, choices with
            // codes {0, 15} on a monitor without that capability give false.
            var includeInput = control.Choices.Any(choice => choice.Code != 0) &&
                (snapshot is null || snapshot.Snapshot.Capabilities.SupportsInputSource);
            Replace(replacements, control.MonitorId, includeInput, control.Selected?.Code,
                assignment => assignment is InputAssignment,
                code => new InputAssignment { Target = CreateDisplaysTarget(control.MonitorId), Input = code },
                (assignment, code) => assignment.Input = code);

            foreach (var feature in control.Features)
            {
                if (feature.Code == 0x10)
                {
                    // Feature code 0x10 is stored as a BrightnessAssignment, not a VCP entry. A
                    // disabled feature passes a null value.
                    Replace(replacements, control.MonitorId, true,
                        feature.IsEnabled ? feature.Value : (uint?)null,
                        assignment => assignment is BrightnessAssignment,
                        percent => new BrightnessAssignment
                        {
                            Target = CreateDisplaysTarget(control.MonitorId),
                            Percentage = percent,
                        },
                        (assignment, percent) => assignment.Percentage = percent);
                    continue;
                }

                // Collects both continuous and legacy VCP entries with this feature code, so an
                // existing legacy entry is reused rather than duplicated.
                var existing = replacements.Where(assignment =>
                    assignment.Target is DisplaysTarget { DisplayIds: [var monitorId] } &&
                    monitorId.Equals(control.MonitorId, StringComparison.OrdinalIgnoreCase) &&
                    assignment switch
                    {
                        VcpContinuousAssignment vcp => vcp.Code == feature.Code,
                        LegacyVcpAssignment legacyVcp => legacyVcp.Code == feature.Code,
                        _ => false,
                    }).ToList();
                // A disabled feature removes every matching entry for this monitor and code.
                if (!feature.IsEnabled)
                {
                    foreach (var item in existing)
                    {
                        replacements.Remove(item);
                    }

                    continue;
                }

                // Keeps the last match and deletes the rest. For example, entries A then B for the
                // same code leave only B, which is then updated in place.
                var first = existing.LastOrDefault();
                foreach (var item in existing.Where(assignment => !ReferenceEquals(assignment, first)))
                {
                    replacements.Remove(item);
                }

                // Updating the kept entry in place preserves its concrete type. A new entry is
                // always created as VcpContinuousAssignment.
                if (first is VcpContinuousAssignment continuous)
                {
                    continuous.Percentage = feature.Value;
                }
                else if (first is LegacyVcpAssignment legacy)
                {
                    legacy.Value = feature.Value;
                }
                else
                {
                    replacements.Add(new VcpContinuousAssignment
                    {
                        Target = CreateDisplaysTarget(control.MonitorId),
                        Code = feature.Code,
                        Percentage = feature.Value,
                    });
                }
            }

            Replace(replacements, control.MonitorId, control.SupportsDisplayScale,
                control.SelectedScale?.Percentage,
                assignment => assignment is ScaleAssignment,
                percent => new ScaleAssignment { Target = CreateDisplaysTarget(control.MonitorId), Percentage = percent },
                (assignment, percent) => assignment.Percentage = percent);

            // Null unless both Width and Height are set. A half-filled selection therefore counts
            // as no resolution.
            var resolution = control.SelectedResolution is { Width: { } width, Height: { } height }
                ? new ScreenResolution(width, height) : null;
            // When the monitor does not support resolution changes, stored resolution entries are
            // left untouched rather than removed.
            if (control.SupportsResolution)
            {
                var resolutions = replacements.OfType<ResolutionAssignment>()
                    .Where(assignment => assignment.Target is DisplaysTarget { DisplayIds: [var monitorId] } &&
                        monitorId.Equals(control.MonitorId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (resolution is null)
                {
                    foreach (var item in resolutions)
                    {
                        replacements.Remove(item);
                    }
                }
                else
                {
                    // Same rule as the VCP features: the last matching entry survives and takes
                    // the new value.
                    var first = resolutions.LastOrDefault();
                    foreach (var item in resolutions.Where(item => !ReferenceEquals(item, first)))
                    {
                        replacements.Remove(item);
                    }

                    if (first is null)
                    {
                        replacements.Add(new ResolutionAssignment
                        {
                            Target = CreateDisplaysTarget(control.MonitorId),
                            Resolution = resolution,
                        });
                    }
                    else
                    {
                        first.Resolution = resolution;
                    }
                }
            }

            Replace(replacements, control.MonitorId, control.SupportsRefreshRate,
                control.SelectedRefreshRate?.Hertz,
                assignment => assignment is RefreshAssignment,
                hertz => new RefreshAssignment { Target = CreateDisplaysTarget(control.MonitorId), Hertz = hertz },
                (assignment, hertz) => assignment.Hertz = hertz);
        }

        // Drops primary-display entries for all monitors, not just the merged ones. The selected
        // choice wins over primaryDisplayId, and when both are null no primary entry remains.
        if (hasCapturedState)
        {
            replacements.RemoveAll(assignment => assignment is PrimaryDisplayAssignment);
            var primaryMonitor = SelectedPrimary?.MonitorId ?? primaryDisplayId;
            if (primaryMonitor is not null)
            {
                replacements.Add(new PrimaryDisplayAssignment { Target = CreateDisplaysTarget(primaryMonitor) });
            }
        }

        Model.Assignments = replacements;
    }

    /// <summary>
    /// Builds a fresh target with a new one-element id array on each call, so no two assignments
    /// share a target instance.
    /// </summary>
    private static DisplaysTarget CreateDisplaysTarget(string monitorId) => new() { DisplayIds = [monitorId] };

    /// <summary>
    /// Unlike SyncAssignments, this never adds or removes monitor settings. It only overwrites
    /// values of existing entries, and only where the control currently has a value.
    /// </summary>
    private void CommitViewModelEdits()
    {
        var monitorIds = GetMergedAssignments()
            .Select(item => item.MonitorId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var replacements = Model.Assignments.ToList();

        foreach (var assignment in replacements)
        {
            // Skips entries that IsAssignmentInSet rejects for the merged ids, and entries whose
            // target is not exactly one display.
            if (!IsAssignmentInSet(assignment, monitorIds) ||
                assignment.Target is not DisplaysTarget { DisplayIds: [var monitorId] })
            {
                continue;
            }

            var control = FindAssignmentViewModel(monitorId);
            if (control is null)
            {
                continue;
            }

            // Each case leaves the stored value unchanged when the control has no selection or the
            // feature is disabled.
            switch (assignment)
            {
                case InputAssignment input:
                    if (control.Selected?.Code is { } code)
                    {
                        input.Input = code;
                    }

                    break;
                case BrightnessAssignment brightness:
                {
                    // Brightness is read from the feature with code 0x10, matching how
                    // SyncAssignments writes it.
                    var feature = control.Features.FirstOrDefault(item => item.Code == 0x10);
                    if (feature is { IsEnabled: true })
                    {
                        brightness.Percentage = feature.Value;
                    }

                    break;
                }
                case LegacyVcpAssignment legacy:
                {
                    var feature = control.Features.FirstOrDefault(item => item.Code == legacy.Code);
                    if (feature is { IsEnabled: true })
                    {
                        legacy.Value = feature.Value;
                    }

                    break;
                }
                case VcpContinuousAssignment continuous:
                {
                    var feature = control.Features.FirstOrDefault(item => item.Code == continuous.Code);
                    if (feature is { IsEnabled: true })
                    {
                        continuous.Percentage = feature.Value;
                    }

                    break;
                }
                case ScaleAssignment scale:
                    if (control.SelectedScale?.Percentage is { } percent)
                    {
                        scale.Percentage = percent;
                    }

                    break;
                case ResolutionAssignment resolution:
                    // Requires both dimensions, just as SyncAssignments does.
                    if (control.SelectedResolution is { Width: { } width, Height: { } height })
                    {
                        resolution.Resolution = new ScreenResolution(width, height);
                    }

                    break;
                case RefreshAssignment refresh:
                    if (control.SelectedRefreshRate?.Hertz is { } hertz)
                    {
                        refresh.Hertz = hertz;
                    }

                    break;
            }
        }

        // Same primary-display replacement as at the end of SyncAssignments.
        if (hasCapturedState)
        {
            replacements.RemoveAll(assignment => assignment is PrimaryDisplayAssignment);
            var primaryMonitor = SelectedPrimary?.MonitorId ?? primaryDisplayId;
            if (primaryMonitor is not null)
            {
                replacements.Add(new PrimaryDisplayAssignment
                {
                    Target = new DisplaysTarget { DisplayIds = [primaryMonitor] },
                });
            }
        }

        Model.Assignments = replacements;
    }

    /// <summary>
    /// Assignments come before assignmentViewModels.Values, and the first item per id is kept. So
    /// when the same monitor id appears in both, ignoring case, the entry from Assignments wins.
    /// </summary>
    private IReadOnlyList<PresetAssignmentViewModel> GetMergedAssignments() =>
        Assignments
            .Concat(assignmentViewModels.Values)
            .GroupBy(item => item.MonitorId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

    /// <summary>
    /// Looks up FindAssignment first and falls back to the dictionary only when that returns null.
    /// </summary>
    private PresetAssignmentViewModel? FindAssignmentViewModel(string monitorId) =>
        FindAssignment(monitorId) ??
        (assignmentViewModels.TryGetValue(monitorId, out var assignment) ? assignment : null);

    /// <summary>
    /// Writes the backing fields directly. selectedPrimary can end up null when no choice matches,
    /// while primaryDisplayId still keeps the id that SyncAssignments and CommitViewModelEdits fall
    /// back to.
    /// </summary>
    private void SetPrimaryMonitor(string monitorId)
    {
        primaryDisplayId = monitorId;
        selectedPrimary = PrimaryChoices.FirstOrDefault(
            choice => choice.MonitorId.Equals(monitorId, StringComparison.OrdinalIgnoreCase));
        UpdatePrimaryFlags();
        Raise(StringTables.StringTable.LoadString3824());
    }

    /// <summary>
    /// Clears and refills Targets, AdvancedTargets and EmptyStateAddOptions from Model.Assignments,
    /// then raises change notifications once at the end.
    /// </summary>
    private void RebuildTargets()
    {
        // Prunes the three id sets with their predicates before they are read further down.
        assignedIds.RemoveWhere(HasInputAssignment);
        knownDisplayIds.RemoveWhere(HasMonitorPowerAssignment);
        pendingTargetIds.RemoveWhere(HasWindowsTopologyAssignment);
        Targets.Clear();
        AdvancedTargets.Clear();
        EmptyStateAddOptions.Clear();

        // Only single-display assignments are grouped here, keyed by that display id ignoring
        // case. All other assignments go to AdvancedTargets below.
        var assignmentGroups = Model.Assignments
            .Where(assignment => assignment.Target is DisplaysTarget target &&
                target.DisplayIds?.Length == 1)
            .GroupBy(assignment => ((DisplaysTarget)assignment.Target!).DisplayIds![0],
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var monitor in monitorEditors)
        {
            // Remove takes the group out of the dictionary, so each group is attached to exactly
            // one target. A monitor with no group gets an empty list.
            assignmentGroups.Remove(monitor.Id, out var assignments);
            Targets.Add(CreateTargetEditor(monitor.Id, monitor.DisplayName,
                true, monitor, assignments ?? []));
        }

        // Profiles that IsUncapturedProfile accepts become targets without a live monitor editor.
        foreach (var profile in monitorProfiles.Where(IsUncapturedProfile))
        {
            assignmentGroups.Remove(profile.StableId, out var assignments);
            Targets.Add(CreateTargetEditor(profile.StableId, GetMonitorName(profile.StableId),
                false, null, assignments ?? []));
        }

        // Groups still left belong to ids that neither a monitor nor a profile claimed.
        foreach (var remaining in assignmentGroups)
        {
            var (monitorId, assignments) = remaining;
            Targets.Add(CreateTargetEditor(monitorId, GetMonitorName(monitorId),
                false, null, assignments));
        }

        var knownMonitorIds = monitorEditors
            .Select(monitor => monitor.Id)
            .Concat(monitorProfiles.Where(IsUncapturedProfile).Select(profile => profile.StableId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ids from assignedIds or knownDisplayIds that are not yet covered get empty targets.
        // Checking assignmentGroups avoids re-adding the leftover ids already added above.
        foreach (var monitorId in assignedIds
                     .Concat(knownDisplayIds)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!knownMonitorIds.Contains(monitorId) &&
                !assignmentGroups.ContainsKey(monitorId))
            {
                Targets.Add(CreateTargetEditor(monitorId, GetMonitorName(monitorId),
                    false, null, []));
            }
        }

        // Non-single-display assignments are grouped by GetAssignmentKey. Each group is shown
        // under the description of its first entry's target.
        foreach (var group in Model.Assignments
                     .Where(assignment => !(assignment.Target is DisplaysTarget target &&
                         target.DisplayIds?.Length == 1))
                     .GroupBy(GetAssignmentKey))
        {
            var first = group.First();
            AdvancedTargets.Add(new PresetAdvancedTargetViewModel(
                DescribeTarget(first.Target),
                group.Select(DescribeAssignment).ToArray()));
        }

        foreach (var target in Targets.Where(target => target.IsEmptyDisplay))
        {
            foreach (var setting in target.AddableSettings)
            {
                // The label joins the monitor name and the setting name. The foreach variable is
                // captured freshly on each pass, so each option's action runs its own setting's
                // command.
                EmptyStateAddOptions.Add(new PresetAddSettingOptionViewModel(
                    target.MonitorName + " — " + setting.Name,
                    setting.GroupName,
                    setting.Kind,
                    () => setting.AddCommand.Execute(null),
                    setting.VcpCode));
            }
        }

        // Raised only after all three collections are rebuilt, so listeners see the finished
        // state.
        Raise(StringTables.StringTable.LoadString3830());
        Raise(StringTables.StringTable.LoadString3831());
        Raise(StringTables.StringTable.LoadString3832());
        Raise(StringTables.StringTable.LoadString3833());
        Raise(StringTables.StringTable.LoadString3834());
        Raise(StringTables.StringTable.LoadString3835());
        Raise(StringTables.StringTable.LoadString3836());
        Raise(StringTables.StringTable.LoadString3837());
        Raise(StringTables.StringTable.LoadString3826());
    }
}
