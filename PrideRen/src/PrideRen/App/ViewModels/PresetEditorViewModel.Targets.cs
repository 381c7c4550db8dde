/*
 * Builds the preset editor's per-monitor target list, its list of advanced targets and its flat
 * list of empty-state "add setting" options, all from the model's assignments, the connected
 * monitor editors and the saved monitor profiles. RebuildTargets groups single-display assignments
 * by display id and hands each group to CreateTarget. CreateTarget turns saved assignments into
 * setting editors and opens editors for pending input, power and topology captures.
 * AddTargetSettings and AddWindowsTopologySetting then offer the settings that are still missing.
 * changedDisplayIds stores which targets are expanded, so that state carries across rebuilds, and
 * every change to a target's options must be followed by RefreshEmptyStateAddOptions.
 */
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    private void RebuildTargets()
    {
        // The three pending sets hold ids that have an editor open but no committed assignment
        // yet. An id is removed once its Has...AssignmentFor check finds a saved assignment, so
        // the saved setting is shown instead of a second pending editor.
        inputSourceTargets.RemoveWhere(HasInputAssignmentFor);
        knownProfileKeys.RemoveWhere(HasMonitorPowerAssignmentFor);
        capturedWindowsTopologyDisplayIds.RemoveWhere(HasWindowsTopologyAssignmentFor);
        Targets.Clear();
        AdvancedTargets.Clear();
        EmptyStateAddOptions.Clear();
        // Only assignments aimed at exactly one display are grouped per monitor, and ids compare
        // case-insensitively, so "ABC" and "abc" share one group. Assignments with multi-display
        // or other targets go to AdvancedTargets further down.
        var assignmentGroups = Model.Assignments
            .Where(assignment => assignment.Target is DisplaysTarget { DisplayIds.Length: 1 })
            .GroupBy(assignment => ((DisplaysTarget)assignment.Target).DisplayIds[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var monitor in monitorEditors)
        {
            // Each group is removed as it is consumed, so it lands on only one target; a monitor
            // with no group gets an empty list.
            assignmentGroups.Remove(monitor.Id, out var assignments);
            Targets.Add(CreateTarget(monitor.Id, monitor.DisplayName, isConnected: true, monitor, assignments ?? []));
        }

        // Profiles not covered by a connected monitor come next, as disconnected targets that
        // still carry their saved assignments.
        foreach (var monitor in monitorProfiles.Where(IsUnassignedProfile))
        {
            assignmentGroups.Remove(monitor.StableId, out var assignments);
            Targets.Add(CreateTarget(monitor.StableId, ResolveMonitorName(monitor.StableId), isConnected: false, monitor: null, assignments ?? []));
        }

        // Any group still left belongs to a display that is neither connected nor a profile, so it
        // becomes a disconnected target named by ResolveMonitorName.
        foreach (var (targetId, assignments) in assignmentGroups)
        {
            Targets.Add(CreateTarget(targetId, ResolveMonitorName(targetId), isConnected: false, monitor: null, assignments));
        }

        // Despite the name, this set also includes the unassigned profile ids, because those
        // already received a target above.
        var connectedMonitorIds = monitorEditors
            .Select(monitor => monitor.Id)
            .Concat(monitorProfiles.Where(IsUnassignedProfile).Select(monitor => monitor.StableId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var targetId in inputSourceTargets
            .Concat(knownProfileKeys)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // assignmentGroups now holds only the leftover groups added just above, so this skips
            // pending ids that already have a connected, profile or leftover target.
            if (connectedMonitorIds.Contains(targetId) || assignmentGroups.ContainsKey(targetId))
            {
                continue;
            }

            // A pending id with no target otherwise gets an empty disconnected target, so it is
            // not dropped. Since isConnected is false, CreateTarget opens only a captured topology
            // editor for it and skips the input and power editors.
            Targets.Add(CreateTarget(targetId, ResolveMonitorName(targetId), isConnected: false, monitor: null, []));
        }

        // Assignments whose targets produce the same description share one advanced row, which is
        // named after the first assignment's target.
        foreach (var group in Model.Assignments
            .Where(assignment => assignment.Target is not DisplaysTarget { DisplayIds.Length: 1 })
            .GroupBy(GetTargetDescription))
        {
            var first = group.First();
            AdvancedTargets.Add(new PresetAdvancedTargetViewModel(
                GetTargetName(first.Target),
                [.. group.Select(DescribeAssignment)]));
        }

        // Only connected targets contribute options, and each option's label is prefixed with the
        // monitor name. Its action runs the target's own add command, so choosing it in the empty
        // state behaves the same as choosing it on the target.
        foreach (var target in Targets.Where(target => target.IsConnected))
        {
            foreach (var option in target.AddableSettings)
            {
                var selectedOption = option;
                EmptyStateAddOptions.Add(new PresetAddSettingOptionViewModel(
                    $"{target.MonitorName} — {selectedOption.Name}",
                    selectedOption.GroupName,
                    selectedOption.Kind,
                    () => selectedOption.AddCommand.Execute(null),
                    selectedOption.VcpCode));
            }
        }

        // These notifications are raised only after every collection has been rebuilt, so bound
        // properties read the final lists.
        Raise(nameof(HasConnectedTargets));
        Raise(nameof(HasNoConnectedTargets));
        Raise(nameof(HasDisconnectedTargets));
        Raise(nameof(HasNoDisconnectedTargets));
        Raise(nameof(ConnectedTargets));
        Raise(nameof(DisconnectedTargets));
        Raise(nameof(HasNoTargets));
        Raise(nameof(HasDisconnectedTargetsNeedingAttention));
        Raise(nameof(HasAdvancedTargets));
    }

    /// <summary>
    /// Builds one target: a setting editor for each saved assignment, then the pending editors,
    /// then the addable options, then activation of the saved setting.
    /// </summary>
    private PresetTargetEditorViewModel CreateTarget(
        string targetId,
        string monitorName,
        bool isConnected,
        MonitorEditorViewModel? monitor,
        IReadOnlyList<PresetAssignment> assignments)
    {
        // The expanded state is read from changedDisplayIds, and SetTargetExpanded writes it back,
        // so a rebuilt target reopens the way the user left it.
        var target = new PresetTargetEditorViewModel(
            targetId,
            monitorName,
            isConnected,
            () => RefreshTargetOptions(targetId),
            changedDisplayIds.Contains(targetId),
            SetTargetExpanded);
        var assignmentGroup = FindAssignmentByMonitor(targetId);
        foreach (var assignment in assignments)
        {
            var feature = FindFeatureFor(assignmentGroup, assignment);
            var kind = GetSettingKind(assignment);
            // WindowsTopology settings stay available even when the monitor is disconnected. Every
            // other kind needs a connected monitor that supports it, so, for example, a Brightness
            // assignment on a disconnected display is shown but marked unavailable.
            var available = kind == PresetSettingKind.WindowsTopology || (isConnected && IsSettingSupported(kind, assignmentGroup, feature, assignment));
            target.AddSetting(new PresetSettingEditorViewModel(
                assignment,
                kind,
                GetAssignmentName(assignment, feature),
                available,
                assignmentGroup,
                feature,
                target.ToggleEditor,
                editor => RevertSetting(targetId, editor),
                () => RefreshSettingChoices(targetId, kind),
                null,
                null));
        }

        // A pending input capture gets an editor only on a connected target that has an assignment
        // group, and it starts out in editing mode.
        if (isConnected && assignmentGroup != null && inputSourceTargets.Contains(targetId))
        {
            var inputEditor = new PresetSettingEditorViewModel(
                null,
                PresetSettingKind.Input,
                Localizer.GetString("Input"),
                true,
                assignmentGroup,
                null,
                target.ToggleEditor,
                editor => RevertSetting(targetId, editor),
                () => { },
                code => CommitInputChoice(targetId, code),
                null);
            target.AddSetting(inputEditor);
            inputEditor.SetEditing(true);
        }

        // A pending power capture is opened through ToggleEditor rather than SetEditing, so it
        // follows the target's own rules for opening editors.
        if (isConnected && assignmentGroup != null && knownProfileKeys.Contains(targetId))
        {
            var powerEditor = new PresetSettingEditorViewModel(
                null,
                PresetSettingKind.MonitorPower,
                Localizer.GetString("RefreshPower"),
                true,
                assignmentGroup,
                null,
                target.ToggleEditor,
                editor => RevertSetting(targetId, editor),
                () => { },
                null,
                enabled => CommitMonitorPower(targetId, enabled));
            target.AddSetting(powerEditor);
            target.ToggleEditor(powerEditor);
        }

        // No connection check is made here, so a captured topology editor appears on disconnected
        // targets as well.
        if (capturedWindowsTopologyDisplayIds.Contains(targetId))
        {
            var occupancyEditor = new PresetSettingEditorViewModel(
                null,
                PresetSettingKind.WindowsTopology,
                Localizer.GetString("WindowsTopology"),
                true,
                assignmentGroup,
                null,
                target.ToggleEditor,
                editor => RevertSetting(targetId, editor),
                () => { },
                null,
                enabled => CommitWindowsTopology(targetId, enabled));
            target.AddSetting(occupancyEditor);
            target.ToggleEditor(occupancyEditor);
        }

        // A null monitor means the target is disconnected, and disconnected targets get no DDC or
        // display options.
        if (monitor != null && assignmentGroup != null)
        {
            AddTargetSettings(target, monitor, assignmentGroup, assignments);
        }

        // ActivateSavedSetting runs after all setting editors exist, and the topology option is
        // added last for both connected and disconnected targets.
        ActivateSavedSetting(target);
        AddWindowsTopologySetting(target, assignments);
        return target;
    }

    /// <summary>
    /// Expanded ids are added to changedDisplayIds and collapsed ids are removed; removing an id
    /// that is absent has no effect.
    /// </summary>
    private void SetTargetExpanded(string targetId, bool isExpanded)
    {
        if (isExpanded)
        {
            changedDisplayIds.Add(targetId);
            return;
        }

        changedDisplayIds.Remove(targetId);
    }

    /// <summary>
    /// Rebuilds only the addable options of one target. It returns silently unless the target
    /// exists, is connected, and has an assignment group.
    /// </summary>
    private void RefreshTargetOptions(string targetId)
    {
        var target = Targets.FirstOrDefault(item => string.Equals(item.MonitorId, targetId, StringComparison.OrdinalIgnoreCase));
        var monitor = FindMonitorEditor(targetId);
        var assignmentGroup = FindAssignmentByMonitor(targetId);
        if (target is null || monitor is null || assignmentGroup is null)
        {
            return;
        }

        // Every model assignment for this display is passed along, so settings that are already
        // assigned are not offered again.
        var preservedModes = Model.Assignments
            .Where(assignment => MatchesDisplayId(assignment, targetId))
            .ToArray();
        // The old options are cleared first; otherwise each refresh would add duplicate options.
        target.ClearOptions();
        AddTargetSettings(target, monitor, assignmentGroup, preservedModes);
        AddWindowsTopologySetting(target, preservedModes);
        RefreshEmptyStateAddOptions();
    }

    private void RefreshAllTargetOptions()
    {
        // Each call rebuilds the empty-state list, and the final call also clears it when no
        // target is connected.
        foreach (var target in Targets.Where(target => target.IsConnected).ToArray())
        {
            RefreshTargetOptions(target.MonitorId);
        }

        RefreshEmptyStateAddOptions();
    }

    /// <summary>
    /// Rebuilds the same flattened list that RebuildTargets builds, using the current options of
    /// the connected targets.
    /// </summary>
    private void RefreshEmptyStateAddOptions()
    {
        EmptyStateAddOptions.Clear();
        foreach (var target in Targets.Where(target => target.IsConnected))
        {
            foreach (var option in target.AddableSettings)
            {
                var selectedOption = option;
                EmptyStateAddOptions.Add(new PresetAddSettingOptionViewModel(
                    $"{target.MonitorName} — {selectedOption.Name}",
                    selectedOption.GroupName,
                    selectedOption.Kind,
                    () => selectedOption.AddCommand.Execute(null),
                    selectedOption.VcpCode));
            }
        }

        Raise(nameof(HasNoTargets));
        Raise(nameof(HasDisconnectedTargetsNeedingAttention));
    }

    /// <summary>
    /// When a Resolution setting changes, each Refresh setting on the same target recomputes its
    /// choices. A missing target yields an empty sequence instead of an error.
    /// </summary>
    private void RefreshSettingChoices(string targetId, PresetSettingKind kind)
    {
        if (kind == PresetSettingKind.Resolution)
        {
            var target = Targets.FirstOrDefault(item => string.Equals(item.MonitorId, targetId, StringComparison.OrdinalIgnoreCase));
            foreach (var sub in target?.Settings.Where(setting => setting.Kind == PresetSettingKind.Refresh) ?? [])
            {
                sub.RefreshAvailableChoices();
            }
        }

        RaiseAllChanged();
    }

    private void AddTargetSettings(
        PresetTargetEditorViewModel target,
        MonitorEditorViewModel monitor,
        PresetAssignmentViewModel assignmentGroup,
        IReadOnlyList<PresetAssignment> assignments)
    {
        // Most options are grouped under the Input label, and only the primary-display and Windows
        // topology options use the DisplayTopology group.
        var inputLabel = Localizer.GetString("Input");
        var topologyLabel = Localizer.GetString("DisplayTopology");

        var exposesInput = monitor.Snapshot.Capabilities.SupportsInputSource;

        // Input is offered only if the monitor reports input-source support, at least one choice
        // has a code, and there is neither a saved input assignment nor a pending input editor.
        if (exposesInput && assignmentGroup.Choices.Any(choice => choice.Code.HasValue))
        {
            if (assignments.All(assignment => assignment is not InputAssignment)
                && !inputSourceTargets.Contains(target.MonitorId))
            {
                AddOption(target, Localizer.GetString("Input"), inputLabel, PresetSettingKind.Input, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.Input, null));
            }
        }

        foreach (var feature in assignmentGroup.Features)
        {
            // Only continuous DDC features become per-code options; other feature kinds are handled by the
            // dedicated checks below.
            if (feature.Kind != FeatureKind.Continuous)
            {
                continue;
            }

            // Continuous and legacy VCP assignments both count. For example, a LegacyVcpAssignment
            // with code 18 hides feature 18 just as a continuous assignment with that code would.
            var hasVcpAssignment = assignments.Any(assignment =>
                assignment is VcpContinuousAssignment { Code: var continuousCode } && continuousCode == feature.Code
                || assignment is LegacyVcpAssignment { Code: var legacyCode } && legacyCode == feature.Code);
            if (hasVcpAssignment)
            {
                continue;
            }

            var optionName = GetVcpFeatureName(feature.Code, feature.Name);
            // Code 16 is given the Brightness kind and every other continuous code DdcFeature, and
            // the code is passed along so the option can be matched later.
            var kind = feature.Code == 16 ? PresetSettingKind.Brightness : PresetSettingKind.DdcFeature;
            AddOption(
                target,
                optionName,
                inputLabel,
                kind,
                () => ApplyCurrentSetting(target.MonitorId, kind, feature.Code),
                feature.Code);
        }

        if (assignmentGroup.SupportsDisplayScale
            && assignments.All(assignment => assignment is not ScaleAssignment))
        {
            AddOption(target, Localizer.GetString("RefreshDisplayScale"), inputLabel, PresetSettingKind.Scale, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.Scale, null));
        }

        if (assignmentGroup.SupportsResolution
            && assignments.All(assignment => assignment is not ResolutionAssignment))
        {
            AddOption(target, Localizer.GetString("RefreshResolution"), inputLabel, PresetSettingKind.Resolution, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.Resolution, null));
        }

        if (assignmentGroup.SupportsRefreshRate
            && assignments.All(assignment => assignment is not RefreshAssignment))
        {
            AddOption(target, Localizer.GetString("RefreshRefreshRate"), inputLabel, PresetSettingKind.Refresh, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.Refresh, null));
        }

        // The primary-display option needs both a display path and a device name; a blank value
        // for either hides it.
        if (!string.IsNullOrWhiteSpace(monitor.DisplayPath)
            && !string.IsNullOrWhiteSpace(monitor.DeviceName)
            && assignments.All(assignment => assignment is not PrimaryDisplayAssignment))
        {
            AddOption(target, Localizer.GetString("PrimaryDisplay"), topologyLabel, PresetSettingKind.PrimaryDisplay, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.PrimaryDisplay, null));
        }

        var hdrState = monitor.ReliableHdrState;
        // A null HDR state hides the option, as do unsupported and force-disabled states.
        if (hdrState?.IsSupported == true && !hdrState.IsForceDisabled
            && assignments.All(assignment => assignment is not HdrAssignment))
        {
            AddOption(target, Localizer.GetString("RefreshHdr"), inputLabel, PresetSettingKind.Hdr, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.Hdr, null));
        }

        if (monitor.ConfirmedSaturationPercentage.HasValue
            && assignments.All(assignment => assignment is not SaturationAssignment))
        {
            AddOption(target, Localizer.GetString("RefreshSaturation"), inputLabel, PresetSettingKind.Saturation, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.Saturation, null));
        }

        if (monitor.ConfirmedSoftwareGammaFactor.HasValue
            && assignments.All(assignment => assignment is not GammaAssignment))
        {
            AddOption(target, Localizer.GetString("RefreshSoftwareGamma"), inputLabel, PresetSettingKind.SoftwareGamma, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.SoftwareGamma, null));
        }

        // The option is also hidden while a pending power editor exists for this target, so the
        // two never show together.
        if (monitor.SupportsMonitorPower
            && assignments.All(assignment => assignment is not MonitorPowerAssignment)
            && !knownProfileKeys.Contains(target.MonitorId))
        {
            AddOption(target, Localizer.GetString("RefreshPower"), inputLabel, PresetSettingKind.MonitorPower, () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.MonitorPower, null));
        }
    }

    /// <summary>
    /// Offers the Windows topology option only to targets that have a monitor profile, connected or
    /// not, and only when no topology assignment or capture exists yet.
    /// </summary>
    private void AddWindowsTopologySetting(PresetTargetEditorViewModel target, IReadOnlyList<PresetAssignment> assignments)
    {
        if (!HasMonitorProfile(target.MonitorId))
        {
            return;
        }

        if (assignments.All(assignment => assignment is not WindowsTopologyAssignment)
            && !capturedWindowsTopologyDisplayIds.Contains(target.MonitorId))
        {
            AddOption(
                target,
                Localizer.GetString("WindowsTopology"),
                Localizer.GetString("DisplayTopology"),
                PresetSettingKind.WindowsTopology,
                () => ApplyCurrentSetting(target.MonitorId, PresetSettingKind.WindowsTopology, null));
        }
    }

    /// <summary>
    /// vcpCode stays null for every option that is not tied to a DDC feature code.
    /// </summary>
    private static void AddOption(
        PresetTargetEditorViewModel target,
        string label,
        string groupName,
        PresetSettingKind kind,
        Action addSetting,
        byte? vcpCode = null)
    {
        target.AddOption(new PresetAddSettingOptionViewModel(label, groupName, kind, addSetting, vcpCode));
    }
}
