/*
 * Builds and edits the per-monitor setting editors of a preset, and keeps the preset's assignment
 * list in step with them. CreateTargetEditor makes one setting editor per existing assignment,
 * then the "add" options the monitor still lacks. ApplySetting runs when an option is picked. Most
 * kinds write an assignment from the monitor's current values at once. Input, monitor power and
 * Windows topology may instead only mark the monitor in assignedIds, knownDisplayIds or
 * pendingTargetIds, so that a pending editor appears; its value callback later writes the
 * assignment and clears the mark. Every change ends in RebuildTargets, and usually
 * RefreshDerivedState.
 */
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Builds the editor for one monitor target. The order is fixed: saved settings first, then the
    /// pending editors for input, power and topology, then add-options, then editing state, and
    /// last the topology option. The rebuild callback and the active flag key on monitorId, so the
    /// id must match the one used in the four id sets.
    /// </summary>
    private PresetTargetEditorViewModel CreateTargetEditor(
        string monitorId,
        string monitorName,
        bool interactive,
        MonitorEditorViewModel? monitor,
        IReadOnlyList<PresetAssignment> assignments)
    {
        var target = new PresetTargetEditorViewModel(
            monitorId,
            monitorName,
            interactive,
            () => RebuildTarget(monitorId),
            activeTargetIds.Contains(monitorId),
            SetActiveTarget);

        // assignmentModel may be null here; each pending editor and AddTargetOptions below check
        // it, but AddWindowsTopologyOption does not.
        var assignmentModel = FindAssignment(monitorId);
        foreach (var assignment in assignments)
        {
            var feature = FindFeatureForAssignment(assignmentModel, assignment);
            var kind = GetSettingKind(assignment);
            // A topology setting can always be edited, even in a non-interactive editor. Every
            // other kind needs interactive mode and a supported feature.
            var canEditValue = kind == PresetSettingKind.WindowsTopology
                || (interactive && IsFeatureSupported(kind, assignmentModel, feature, assignment));
            target.AddSetting(new PresetSettingEditorViewModel(
                assignment,
                kind,
                DescribeFeatureName(assignment, feature),
                canEditValue,
                assignmentModel,
                feature,
                target.ToggleEditor,
                setting => RemoveSetting(monitorId, setting),
                () => RefreshResolutionChoices(monitorId, kind),
                null,
                null));
        }

        // A monitor in assignedIds was marked by ApplySetting because it has no usable current
        // input. This editor has no assignment yet and opens at once, so the user must pick an
        // input; SetInputState then writes the real InputAssignment.
        if (interactive
            && assignmentModel is not null
            && assignedIds.Contains(monitorId))
        {
            var pending = new PresetSettingEditorViewModel(
                null,
                PresetSettingKind.Input,
                Localizer.Translate("CurrentInput"),
                true,
                assignmentModel,
                null,
                target.ToggleEditor,
                setting => RemoveSetting(monitorId, setting),
                () => { },
                value => SetInputState(monitorId, value),
                null);
            target.AddSetting(pending);
            pending.SetEditing(true);
        }

        // knownDisplayIds marks a monitor whose power setting was requested but not yet chosen.
        // The editor's bool callback writes the MonitorPowerAssignment.
        if (interactive
            && assignmentModel is not null
            && knownDisplayIds.Contains(monitorId))
        {
            var pending = new PresetSettingEditorViewModel(
                null,
                PresetSettingKind.MonitorPower,
                Localizer.Translate("MonitorPowerOn"),
                true,
                assignmentModel,
                null,
                target.ToggleEditor,
                setting => RemoveSetting(monitorId, setting),
                () => { },
                null,
                value => SetMonitorPowerState(monitorId, value));
            target.AddSetting(pending);
            target.ToggleEditor(pending);
        }

        // pendingTargetIds marks a requested enable/disable display setting. Unlike the two
        // editors above, this one does not need interactive mode or an assignment model.
        if (pendingTargetIds.Contains(monitorId))
        {
            var pending = new PresetSettingEditorViewModel(
                null,
                PresetSettingKind.WindowsTopology,
                Localizer.Translate("EnableDisplay"),
                true,
                assignmentModel,
                null,
                target.ToggleEditor,
                setting => RemoveSetting(monitorId, setting),
                () => { },
                null,
                value => SetWindowsTopologyState(monitorId, value));
            target.AddSetting(pending);
            target.ToggleEditor(pending);
        }

        // Add-options need both the live monitor and its assignment model. Without either, the
        // only option offered can be the topology option added below.
        if (monitor is not null && assignmentModel is not null)
        {
            AddTargetOptions(target, monitor, assignmentModel, assignments);
        }

        ApplyEditingState(target);

        AddWindowsTopologyOption(target, assignments);

        return target;
    }

    /// <summary>
    /// Handed to the target editor as its callback, so the view can record which targets are active
    /// across rebuilds. CreateTargetEditor reads this set back for the initial active flag.
    /// </summary>
    private void SetActiveTarget(string monitorId, bool active)
    {
        if (active)
        {
            activeTargetIds.Add(monitorId);
            return;
        }

        activeTargetIds.Remove(monitorId);
    }

    /// <summary>
    /// Refreshes only the add-options of an existing target, leaving its setting editors alone. It
    /// silently returns if the target, monitor or assignment model is gone. Assignments are re-read
    /// from Model, so options for settings added since the last build disappear.
    /// </summary>
    private void RebuildTarget(string monitorId)
    {
        var target = Targets.FirstOrDefault(entry => entry.MonitorId == monitorId);
        var monitor = FindMonitor(monitorId);
        var assignmentModel = FindAssignment(monitorId);
        if (target is null || monitor is null || assignmentModel is null)
        {
            return;
        }

        var assignments = Model.Assignments.Where(assignment => IsDisplaysTargetMatch(assignment, monitorId)).ToArray();
        target.ClearOptions();
        AddTargetOptions(target, monitor, assignmentModel, assignments);
        AddWindowsTopologyOption(target, assignments);
        RebuildEmptyStateOptions();
    }

    /// <summary>
    /// Only targets that already show options are rebuilt. ToArray takes a snapshot before the
    /// loop, because RebuildTarget clears and refills each target's options.
    /// </summary>
    private void RebuildAllTargets()
    {
        foreach (var targetMonitor in Targets
            .Where(target => target.Options.Count > 0)
            .ToArray())
        {
            RebuildTarget(targetMonitor.MonitorId);
        }

        RebuildEmptyStateOptions();
    }

    /// <summary>
    /// Flattens every target's addable settings into one list for the empty-state view. Each
    /// entry's label is prefixed with its monitor name, e.g. "Left" and "Brightness" give "Left /
    /// Brightness". Each entry reuses the original option's AddCommand.
    /// </summary>
    private void RebuildEmptyStateOptions()
    {
        EmptyStateAddOptions.Clear();
        foreach (var target in Targets.Where(target => target.AddableSettings.Count > 0))
        {
            foreach (var option in target.AddableSettings)
            {
                EmptyStateAddOptions.Add(new PresetAddSettingOptionViewModel(
                    $"{target.MonitorName} / {option.Name}",
                    option.GroupName,
                    option.Kind,
                    () => option.AddCommand.Execute(null),
                    option.VcpCode));
            }
        }

        // Both properties depend on EmptyStateAddOptions, which changed without a property setter
        // being called, so their change must be raised by hand.
        Raise(nameof(HasMissingTargetSettings));
        Raise(nameof(CanAddMissingTargetSettings));
    }

    /// <summary>
    /// Runs when a setting's value changes. After a Resolution change, the Refresh editors on the
    /// same monitor recompute their available choices. If the target is not found, the loop runs
    /// over an empty sequence.
    /// </summary>
    private void RefreshResolutionChoices(string monitorId, PresetSettingKind kind)
    {
        if (kind == PresetSettingKind.Resolution)
        {
            var target = Targets.FirstOrDefault(entry => entry.MonitorId == monitorId);
            var editors = target?.Settings
                .Where(entry => entry.Kind == PresetSettingKind.Refresh);
            foreach (var editor in editors ?? [])
            {
                editor.RefreshAvailableChoices();
            }
        }

        RefreshDerivedState();
    }

    /// <summary>
    /// Offers each setting kind only when the monitor reports support and the preset has no
    /// assignment of that kind for this target. Input and monitor power are also hidden while their
    /// pending editor is shown. The options are grouped under an "Input" or "Display" label.
    /// </summary>
    private void AddTargetOptions(
        PresetTargetEditorViewModel target,
        MonitorEditorViewModel monitor,
        PresetAssignmentViewModel assignmentModel,
        IReadOnlyList<PresetAssignment> assignments)
    {
        var inputLabel = Localizer.Translate("Input");
        var displayLabel = Localizer.Translate("Display");
        // A primary-display option is offered only when both the display path and the device name
        // are non-blank.
        var hasCompleteMonitorIdentity = !string.IsNullOrWhiteSpace(monitor.DisplayPath)
            && !string.IsNullOrWhiteSpace(monitor.DeviceName);

        if (monitor.Snapshot.Capabilities.SupportsInputSource
            && assignmentModel.Choices.Any(choice => choice.ReliableInput is not null)
            && assignments.All(assignment => assignment is not InputAssignment)
            && !assignedIds.Contains(target.MonitorId))
        {
            AddOption(
                target,
                Localizer.Translate("CurrentInput"),
                inputLabel,
                PresetSettingKind.Input,
                () => ApplySetting(target.MonitorId, PresetSettingKind.Input));
        }

        // Only continuous VCP features become options. A feature is skipped if a continuous
        // assignment with the same code exists. Code 16 is also skipped when a
        // BrightnessAssignment exists, and when offered it is given the Brightness kind instead of
        // MonitorContinuous.
        foreach (var feature in assignmentModel.Features)
        {
            if (feature.Kind != FeatureKind.VcpContinuous
                || assignments.Any(assignment => assignment is VcpContinuousAssignment continuous
                    ? continuous.Code == feature.Code
                    : assignment is BrightnessAssignment && feature.Code == 16))
            {
                continue;
            }

            var label = GetFeatureLabel(feature.Code, feature.Name);
            var kind = feature.Code == 16
                ? PresetSettingKind.Brightness
                : PresetSettingKind.MonitorContinuous;
            AddOption(
                target,
                label,
                inputLabel,
                kind,
                () => ApplySetting(target.MonitorId, kind, feature.Code),
                feature.Code);
        }

        if (assignmentModel.SupportsDisplayScale && assignments.All(assignment => assignment is not ScaleAssignment))
        {
            AddOption(
                target,
                Localizer.Translate("DisplayScale"),
                inputLabel,
                PresetSettingKind.Scale,
                () => ApplySetting(target.MonitorId, PresetSettingKind.Scale));
        }

        if (assignmentModel.SupportsResolution && assignments.All(assignment => assignment is not ResolutionAssignment))
        {
            AddOption(
                target,
                Localizer.Translate("Resolution"),
                inputLabel,
                PresetSettingKind.Resolution,
                () => ApplySetting(target.MonitorId, PresetSettingKind.Resolution));
        }

        if (assignmentModel.SupportsRefreshRate && assignments.All(assignment => assignment is not RefreshAssignment))
        {
            AddOption(
                target,
                Localizer.Translate("RefreshRate"),
                inputLabel,
                PresetSettingKind.Refresh,
                () => ApplySetting(target.MonitorId, PresetSettingKind.Refresh));
        }

        if (hasCompleteMonitorIdentity
            && assignments.All(assignment => assignment is not PrimaryDisplayAssignment))
        {
            AddOption(
                target,
                Localizer.Translate("PrimaryDisplay"),
                displayLabel,
                PresetSettingKind.PrimaryDisplay,
                () => ApplySetting(target.MonitorId, PresetSettingKind.PrimaryDisplay));
        }

        var hdrState = monitor.ReliableHdrState;
        // HDR is offered only from a reliable state that is supported and not force-disabled, the
        // same checks ApplySetting repeats before creating the assignment.
        if (hdrState is not null
            && hdrState.IsSupported
            && !hdrState.IsForceDisabled
            && assignments.All(assignment => assignment is not HdrAssignment))
        {
            AddOption(
                target,
                Localizer.Translate("HighDynamicRange"),
                inputLabel,
                PresetSettingKind.Hdr,
                () => ApplySetting(target.MonitorId, PresetSettingKind.Hdr));
        }

        if (monitor.ConfirmedSaturationPercentage is not null
            && assignments.All(assignment => assignment is not SaturationAssignment))
        {
            AddOption(
                target,
                Localizer.Translate("Saturation"),
                inputLabel,
                PresetSettingKind.Saturation,
                () => ApplySetting(target.MonitorId, PresetSettingKind.Saturation));
        }

        if (monitor.SupportsMonitorPower
            && assignments.All(assignment => assignment is not MonitorPowerAssignment)
            && !knownDisplayIds.Contains(target.MonitorId))
        {
            AddOption(
                target,
                Localizer.Translate("MonitorPowerOn"),
                inputLabel,
                PresetSettingKind.MonitorPower,
                () => ApplySetting(target.MonitorId, PresetSettingKind.MonitorPower));
        }
    }

    /// <summary>
    /// Topology options need a monitor profile. They are added separately from AddTargetOptions, so
    /// that a target with no live monitor can still be given one.
    /// </summary>
    private void AddWindowsTopologyOption(
        PresetTargetEditorViewModel target,
        IReadOnlyList<PresetAssignment> assignments)
    {
        if (!HasMonitorProfile(target.MonitorId))
        {
            return;
        }

        if (assignments.All(assignment => assignment is not WindowsTopologyAssignment)
            && !pendingTargetIds.Contains(target.MonitorId))
        {
            AddOption(
                target,
                Localizer.Translate("EnableDisplay"),
                Localizer.Translate("Display"),
                PresetSettingKind.WindowsTopology,
                () => ApplySetting(target.MonitorId, PresetSettingKind.WindowsTopology));
        }
    }

    /// <summary>
    /// Wraps the option view model; vcpCode is set only for VCP feature options.
    /// </summary>
    private static void AddOption(
        PresetTargetEditorViewModel target,
        string name,
        string groupName,
        PresetSettingKind kind,
        Action add,
        byte? vcpCode = null)
    {
        target.AddOption(new PresetAddSettingOptionViewModel(name, groupName, kind, add, vcpCode));
    }

    /// <summary>
    /// Handles a picked add-option. It returns without change when the monitor has no assignment
    /// model, no live monitor, or already has the setting. Topology, and input or power when they
    /// cannot be set directly, only mark a pending set and rebuild; the real assignment is written
    /// later by the pending editor's callback.
    /// </summary>
    private void ApplySetting(string monitorId, PresetSettingKind kind, byte? code = null)
    {
        if (kind == PresetSettingKind.WindowsTopology)
        {
            if (!HasMonitorProfile(monitorId)
                || pendingTargetIds.Contains(monitorId)
                || Model.Assignments.OfType<WindowsTopologyAssignment>().Any(assignment => IsDisplaysTargetMatch(
                    assignment,
                    monitorId)))
            {
                return;
            }

            // The target is marked active and pending before the rebuild, so the new topology
            // editor appears on an open target.
            activeTargetIds.Add(monitorId);
            pendingTargetIds.Add(monitorId);
            RebuildTargets();
            return;
        }

        var assignmentModel = FindAssignment(monitorId);
        var displayInfo = FindMonitor(monitorId);
        if (assignmentModel is null || displayInfo is null)
        {
            return;
        }

        // The target stays marked active even when a later check returns without adding anything.
        activeTargetIds.Add(monitorId);
        if (kind == PresetSettingKind.Input)
        {
            var choices = assignmentModel.Choices.Where(choice => choice.ReliableInput is not null).ToArray();
            if (choices.Length == 0
                || Model.Assignments.OfType<InputAssignment>().Any(assignment => IsDisplaysTargetMatch(assignment, monitorId)))
            {
                return;
            }

            // If the current input cannot be read, or is not one of the reliable choices, the user
            // must pick one, so a pending editor is shown. Otherwise control falls through to the
            // switch, which stores the current input directly.
            if (!assignmentModel.TryGetReliableCurrentInput(out var currentInput)
                || choices.All(choice => choice.ReliableInput != currentInput))
            {
                assignedIds.Add(monitorId);
                RebuildTargets();
                return;
            }
        }

        if (kind == PresetSettingKind.MonitorPower)
        {
            if (!displayInfo.SupportsMonitorPower
                || knownDisplayIds.Contains(monitorId)
                || Model.Assignments.OfType<MonitorPowerAssignment>().Any(assignment => IsDisplaysTargetMatch(assignment, monitorId)))
            {
                return;
            }

            knownDisplayIds.Add(monitorId);
            RebuildTargets();
            return;
        }

        // Each kind snapshots the monitor's current value into a new assignment. A kind whose
        // value is unavailable maps to null, and nothing is added. For MonitorContinuous, the code
        // passed by the option must match a continuous feature. HDR and saturation recheck for
        // duplicates here because their options may be stale.
        PresetAssignment? assignment = kind switch
        {
            PresetSettingKind.Input when assignmentModel.TryGetReliableCurrentInput(out var input) => new InputAssignment
            {
                Target = CreateDisplaysTarget(monitorId),
                Input = input
            },
            PresetSettingKind.Brightness when assignmentModel.Features.FirstOrDefault(
                entry => entry.Kind == FeatureKind.Brightness) is { } brightness => new BrightnessAssignment
                {
                    Target = CreateDisplaysTarget(monitorId),
                    Percentage = brightness.CurrentValue
                },
            PresetSettingKind.MonitorContinuous
                when code is { } continuousCode
                    && assignmentModel.Features.FirstOrDefault(
                        entry => entry.Kind == FeatureKind.VcpContinuous
                            && entry.Code == continuousCode) is { } continuous => new VcpContinuousAssignment
                    {
                        Target = CreateDisplaysTarget(monitorId),
                        Code = continuousCode,
                        Percentage = continuous.CurrentValue
                    },
            PresetSettingKind.Scale when assignmentModel.CurrentScale is { } scale => new ScaleAssignment
            {
                Target = CreateDisplaysTarget(monitorId),
                Percentage = scale
            },
            PresetSettingKind.Resolution when assignmentModel.CurrentResolution is { } resolution => new ResolutionAssignment
            {
                Target = CreateDisplaysTarget(monitorId),
                Resolution = resolution
            },
            PresetSettingKind.Refresh when assignmentModel.CurrentRefreshRate is { } hertz => new RefreshAssignment
            {
                Target = CreateDisplaysTarget(monitorId),
                Hertz = hertz
            },
            PresetSettingKind.PrimaryDisplay => new PrimaryDisplayAssignment
            {
                Target = CreateDisplaysTarget(monitorId)
            },
            PresetSettingKind.Hdr when displayInfo.ReliableHdrState is { IsSupported: true, IsForceDisabled: false } hdr
                && Model.Assignments.OfType<HdrAssignment>().All(assignment => !IsDisplaysTargetMatch(
                    assignment, monitorId)) => new HdrAssignment
                    {
                        Target = CreateDisplaysTarget(monitorId),
                        Enabled = hdr.IsEnabled
                    },
            PresetSettingKind.Saturation when displayInfo.ConfirmedSaturationPercentage is { } saturation
                && Model.Assignments.OfType<SaturationAssignment>().All(assignment => !IsDisplaysTargetMatch(
                    assignment, monitorId)) => new SaturationAssignment
                    {
                        Target = CreateDisplaysTarget(monitorId),
                        Percentage = saturation
                    },
            _ => null
        };
        if (assignment is null)
        {
            return;
        }

        if (kind == PresetSettingKind.PrimaryDisplay)
        {
            // Only one primary display is kept per preset: picking it for this monitor removes the
            // primary assignment from every other monitor first.
            Model.Assignments.RemoveAll(existing => existing is PrimaryDisplayAssignment);
        }

        Model.Assignments.Add(assignment);
        // The flag passed is true only for primary display; it is the same flag RemoveSetting
        // passes.
        LoadFeatureState(monitorId, kind == PresetSettingKind.PrimaryDisplay);
        RebuildTargets();
        RefreshDerivedState();
    }

    /// <summary>
    /// Value callback of the pending power editor. It does nothing unless the monitor is still
    /// marked pending. If an assignment already exists, only the mark is cleared and the existing
    /// value is kept.
    /// </summary>
    private void SetMonitorPowerState(string monitorId, bool powerOn)
    {
        if (!knownDisplayIds.Contains(monitorId))
        {
            return;
        }

        if (Model.Assignments.OfType<MonitorPowerAssignment>()
            .Any(assignment => IsDisplaysTargetMatch(assignment, monitorId)))
        {
            knownDisplayIds.Remove(monitorId);
            RebuildTargets();
            return;
        }

        Model.Assignments.Add(new MonitorPowerAssignment
        {
            Target = CreateDisplaysTarget(monitorId),
            PowerOn = powerOn
        });
        knownDisplayIds.Remove(monitorId);
        RebuildTargets();
        RefreshDerivedState();
    }

    /// <summary>
    /// Value callback of the pending topology editor. It adds the assignment only if none matches
    /// this monitor, but clears the pending mark in both cases, so the editor goes away either way.
    /// </summary>
    private void SetWindowsTopologyState(string monitorId, bool active)
    {
        if (!pendingTargetIds.Contains(monitorId))
        {
            return;
        }

        if (!Model.Assignments.OfType<WindowsTopologyAssignment>().Any(assignment => IsDisplaysTargetMatch(
            assignment,
            monitorId)))
        {
            Model.Assignments.Add(new WindowsTopologyAssignment
            {
                Target = CreateDisplaysTarget(monitorId),
                Enabled = active
            });
        }

        pendingTargetIds.Remove(monitorId);
        RebuildTargets();
        RefreshDerivedState();
    }

    /// <summary>
    /// Value callback of the pending input editor. A value that is not one of the reliable input
    /// choices is ignored, and the editor stays pending. An existing input assignment is never
    /// overwritten: the mark is cleared and the editor disappears.
    /// </summary>
    private void SetInputState(string monitorId, byte value)
    {
        if (!assignedIds.Contains(monitorId))
        {
            return;
        }

        var assignmentModel = FindAssignment(monitorId);
        if (assignmentModel is null
            || assignmentModel.Choices.All(choice => choice.ReliableInput != value))
        {
            return;
        }

        if (Model.Assignments.OfType<InputAssignment>().Any(assignment => IsDisplaysTargetMatch(
            assignment,
            monitorId)))
        {
            assignedIds.Remove(monitorId);
            RebuildTargets();
            return;
        }

        Model.Assignments.Add(new InputAssignment
        {
            Target = CreateDisplaysTarget(monitorId),
            Input = value
        });
        assignedIds.Remove(monitorId);
        LoadFeatureState(monitorId, false);
        RebuildTargets();
        RefreshDerivedState();
    }

    /// <summary>
    /// A setting with no assignment is a pending editor, so removing it only clears its mark. The
    /// chained conditional picks the set by kind; other kinds evaluate to false and return without
    /// a rebuild.
    /// </summary>
    private void RemoveSetting(string monitorId, PresetSettingEditorViewModel setting)
    {
        if (setting.Assignment is null)
        {
            if (!(setting.Kind == PresetSettingKind.Input
                    ? assignedIds.Remove(monitorId)
                    : setting.Kind == PresetSettingKind.MonitorPower
                        ? knownDisplayIds.Remove(monitorId)
                        : setting.Kind == PresetSettingKind.WindowsTopology
                            && pendingTargetIds.Remove(monitorId)))
            {
                return;
            }

            RebuildTargets();
            return;
        }

        // If the assignment is no longer in the model, nothing else runs.
        if (!Model.Assignments.Remove(setting.Assignment))
        {
            return;
        }

        // Only an assignment aimed at exactly one display passes that id and the removed
        // assignment to ApplyAssignment and reloads its feature state. Multi-display targets skip
        // this and go straight to the rebuild.
        if (setting.Assignment.Target is DisplaysTarget { DisplayIds: { Length: 1 } } assigned)
        {
            ApplyAssignment(assigned.DisplayIds[0], setting.Assignment);
            LoadFeatureState(assigned.DisplayIds[0], setting.Assignment is PrimaryDisplayAssignment);
        }
        RebuildTargets();
        RefreshDerivedState();
    }
}
