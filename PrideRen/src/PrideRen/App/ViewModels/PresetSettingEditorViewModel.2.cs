/*
 * Wraps one preset setting (an optional assignment model plus its kind) for editing in the UI.
 * Getters project the assignment into choice lists, selections and caption strings. Setters
 * validate the picked value, write it into the assignment object, mirror it onto the connected
 * assignment or feature editor when present, raise change notifications for the dependent strings,
 * and finally invoke the owner's changed callback. When no assignment exists yet, input and
 * boolean picks are passed to the pending-commit callbacks instead. The owner supplies callbacks
 * for toggling edit mode and removal, and calls RefreshAvailableChoices when its choice lists
 * change.
 */
using Adapters;
using PrideRen.Core.Models;
using PrideRen.App.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideRen.App.ViewModels;

public sealed class PresetSettingEditorViewModel : ObservableObject
{
    private bool isEditing;
    /// <summary>
    /// Source of input, scale, resolution and refresh-rate choices. When it is null, all four
    /// choice lists are empty, so those selections can never be committed.
    /// </summary>
    private readonly PresetAssignmentViewModel? connectedEditor;
    private readonly PresetFeatureViewModel? featureEditor;
    private readonly Action<PresetSettingEditorViewModel> toggleEditor;
    private readonly Action<PresetSettingEditorViewModel> remove;
    private readonly Action changed;
    /// <summary>
    /// Receives an input code picked while Assignment is null. The view model does not create the
    /// assignment itself.
    /// </summary>
    private readonly Action<byte>? commitPendingInput;
    private readonly Action<bool>? commitPendingBoolean;
    public PresetAssignment? Assignment { get; }
    public PresetSettingKind Kind { get; }
    public string Label { get; }
    public bool CanEdit { get; }

    /// <summary>
    /// Only the three VCP assignment types carry a code. Every other assignment, and a null one,
    /// yields null, which is what the volume and colour-channel flags below are given.
    /// </summary>
    public byte? VcpCode => Assignment switch
    {
        LegacyVcpAssignment legacy => legacy.Code,
        VcpContinuousAssignment continuous => continuous.Code,
        VcpDiscreteAssignment discrete => discrete.Code,
        _ => null
    };
    public bool IsVolume => CodeLabels.IsSpecialCode(VcpCode);
    public bool IsRedChannel => ColorChannelCodes.IsRedCode(VcpCode);
    public bool IsGreenChannel => ColorChannelCodes.IsGreenCode(VcpCode);
    public bool IsBlueChannel => ColorChannelCodes.IsBlueCode(VcpCode);
    public bool IsEditing { get => isEditing; private set => Set(ref isEditing, value); }
    public bool IsInput => Kind == PresetSettingKind.Input;
    public bool IsNumeric => Kind is PresetSettingKind.Color or PresetSettingKind.Volume or PresetSettingKind.Saturation;
    public bool IsScale => Kind == PresetSettingKind.Scale;
    public bool IsResolution => Kind == PresetSettingKind.Resolution;
    public bool IsRefresh => Kind == PresetSettingKind.Refresh;
    public bool IsPrimaryDisplay => Kind == PresetSettingKind.PrimaryDisplay;
    public bool IsBooleanChoice => Kind is PresetSettingKind.Hdr or PresetSettingKind.MonitorPower or PresetSettingKind.WindowsTopology;
    /// <summary>
    /// Shows a placeholder only for monitor power and topology settings that have no assignment
    /// yet. HDR is left out even though it is also a boolean choice.
    /// </summary>
    public bool ShowBooleanPlaceholder => Assignment is null && Kind is PresetSettingKind.MonitorPower or PresetSettingKind.WindowsTopology;
    public bool SupportsTransition => Assignment is ContinuousPresetAssignment;
    /// <summary>
    /// These lists are rebuilt on every read. Entries without a usable value (no code, percentage,
    /// width/height or hertz) are dropped so they cannot be selected.
    /// </summary>
    public IReadOnlyList<InputChoice> InputChoices => connectedEditor?.Choices.Where(choice => choice.Code.HasValue).ToArray() ?? Array.Empty<InputChoice>();
    public IReadOnlyList<PresetScaleChoice> ScaleChoices => connectedEditor?.ScaleChoices.Where(choice => choice.Percentage.HasValue).ToArray() ?? Array.Empty<PresetScaleChoice>();
    public IReadOnlyList<PresetResolutionChoice> ResolutionChoices => connectedEditor?.ResolutionChoices.Where(choice => choice.Width.HasValue && choice.Height.HasValue).ToArray() ?? Array.Empty<PresetResolutionChoice>();
    public IReadOnlyList<PresetRefreshRateChoice> RefreshRateChoices => connectedEditor?.RefreshRateChoices.Where(choice => choice.Hertz.HasValue).ToArray() ?? Array.Empty<PresetRefreshRateChoice>();
    public IReadOnlyList<PresetTransitionChoice> TransitionChoices { get; }
    public IReadOnlyList<PresetBooleanChoice> BooleanChoices { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand RemoveCommand { get; }
    /// <summary>
    /// A null assignment falls through to the last arm. An input setting then reads "input
    /// selected", power and topology read "excluded", and other kinds get an empty caption. An
    /// input code with no matching choice uses the UnknownInputFormat text. Refresh uses "0.##":
    /// 59.94 shows as "59.94 Hz", 60 as "60 Hz".
    /// </summary>
    public string ValueCaption => Assignment switch
    {
        InputAssignment input => connectedEditor?.Choices.FirstOrDefault(choice => choice.Code.HasValue && (int?)choice.Code == input.Input)?.Name ?? Localizer.TranslateFormat("UnknownInputFormat", input.Input),
        BrightnessAssignment brightness => $"{brightness.Percentage} %",
        LegacyVcpAssignment legacy => $"{legacy.Value} %",
        VcpContinuousAssignment continuous => $"{continuous.Percentage} %",
        VcpDiscreteAssignment discrete => discrete.Value.ToString(),
        ScaleAssignment scale => $"{scale.Percentage} %",
        ResolutionAssignment resolution => $"{resolution.Resolution.Width}×{resolution.Resolution.Height}",
        RefreshAssignment refresh => $"{refresh.Hertz:0.##} Hz",
        PrimaryDisplayAssignment _ => string.Empty,
        HdrAssignment hdr => Localizer.Translate(hdr.Enabled ? "Enabled" : "Disabled"),
        SaturationAssignment saturation => $"{saturation.Percentage} %",
        MonitorPowerAssignment power => Localizer.Translate(power.PowerOn ? "MonitorPowerOn" : "MonitorPowerStandby"),
        WindowsTopologyAssignment topology => Localizer.Translate(topology.Enabled ? "WindowsTopologyKeep" : "WindowsTopologyAbsent"),
        _ => IsInput ? Localizer.Translate("MonitorInputSelected") : Kind is PresetSettingKind.MonitorPower or PresetSettingKind.WindowsTopology ? Localizer.Translate("MonitorPowerExcluded") : string.Empty
    };
    /// <summary>
    /// Jump deliberately maps to an empty string, so an instant transition adds no suffix to
    /// DisplayText or ValueSummary.
    /// </summary>
    public string TransitionSummary => Assignment is ContinuousPresetAssignment continuous
        ? continuous.Transition switch
        {
            PresetTransition.Jump => string.Empty,
            PresetTransition.Direct => Localizer.Translate("PresetTransitionDirect"),
            PresetTransition.Smooth => Localizer.Translate("PresetTransitionSmooth"),
            PresetTransition.Fade => Localizer.Translate("PresetTransitionFade"),
            _ => string.Empty
        }
        : string.Empty;
    /// <summary>
    /// For example, label "Brightness", caption "70 %" and Smooth give "Brightness — 70 % — " plus
    /// the translated Smooth text. An empty caption yields the bare label, and the transition is
    /// then omitted as well.
    /// </summary>
    public string DisplayText => string.IsNullOrEmpty(ValueCaption) ? Label : Label + " — " + ValueCaption + (string.IsNullOrEmpty(TransitionSummary) ? string.Empty : " — " + TransitionSummary);
    public string ValueSummary => string.IsNullOrEmpty(TransitionSummary) ? ValueCaption : ValueCaption + " — " + TransitionSummary;

    public PresetTransitionChoice? SelectedTransition
    {
        get => Assignment is not ContinuousPresetAssignment continuous ? null : TransitionChoices.FirstOrDefault(choice => choice.Value == continuous.Transition);
        set
        {
            // Rejects null, non-continuous assignments, values not offered in TransitionChoices,
            // and no-op changes. Only the transition strings are re-raised because ValueCaption
            // does not depend on the transition.
            if (value is null || Assignment is not ContinuousPresetAssignment continuous || TransitionChoices.All(choice => choice.Value != value.Value) || continuous.Transition == value.Value)
            {
                return;
            }

            continuous.Transition = value.Value;
            Raise(nameof(SelectedTransition));
            Raise(nameof(DisplayText));
            Raise(nameof(TransitionSummary));
            Raise(nameof(ValueSummary));
            changed();
        }
    }

    public InputChoice? SelectedInput
    {
        get => Assignment is InputAssignment input
            ? InputChoices.FirstOrDefault(choice => choice.Code.HasValue && (int?)choice.Code == input.Input)
            : null;
        set
        {
            // A code must match an entry in InputChoices. That list is empty without a connected
            // editor, so the First call below always finds a match when it runs.
            if (value?.Code is not { } code || InputChoices.All(choice => !choice.Code.HasValue || choice.Code.Value != code))
            {
                return;
            }

            // With no assignment yet, the code is handed to the owner and no notification is
            // raised here.
            if (Assignment is null)
            {
                commitPendingInput?.Invoke(code);
                return;
            }

            if (Assignment is not InputAssignment assignment || assignment.Input == code)
            {
                return;
            }

            assignment.Input = code;
            if (connectedEditor is not null)
            {
                connectedEditor.Selected = connectedEditor.Choices.First(choice => choice.Code.HasValue && choice.Code.Value == code);
            }

            RaiseValueChanged(nameof(SelectedInput));
        }
    }

    public uint NumericValue
    {
        // Assignments of any other type read as 0.
        get => Assignment switch
        {
            BrightnessAssignment brightness => brightness.Percentage,
            LegacyVcpAssignment legacy => legacy.Value,
            VcpContinuousAssignment continuous => continuous.Percentage,
            SaturationAssignment saturation => saturation.Percentage,
            _ => 0
        };
        set
        {
            // Values are capped at 100: setting 150 stores 100, and if the assignment already
            // holds 100 nothing changes.
            var percentage = Math.Min(value, 100U);
            // The when guards decide whether anything changes. The SetOrKeep helpers always write
            // and return true, so an equal value or an unsupported assignment type ends in false.
            var changed = Assignment switch
            {
                BrightnessAssignment brightness when brightness.Percentage != percentage => SetOrKeepPercentage(brightness, percentage),
                LegacyVcpAssignment legacy when legacy.Value != percentage => SetOrKeepValue(legacy, percentage),
                VcpContinuousAssignment continuous when continuous.Percentage != percentage => SetOrKeepPercentage(continuous, percentage),
                SaturationAssignment saturation when saturation.Percentage != percentage => SetOrKeepPercentage(saturation, percentage),
                _ => false
            };
            if (!changed)
            {
                return;
            }

            // Keeps the live feature editor in step with the stored percentage.
            if (featureEditor is not null)
            {
                featureEditor.Value = percentage;
            }

            RaiseValueChanged(nameof(NumericValue));
        }
    }

    public PresetBooleanChoice? SelectedBoolean
    {
        // Maps the assignment's flag to the matching BooleanChoices entry. Other assignment types,
        // or none, give null.
        get => (Assignment switch
        {
            HdrAssignment hdr => hdr.Enabled,
            MonitorPowerAssignment power => power.PowerOn,
            WindowsTopologyAssignment topology => topology.Enabled,
            _ => default(bool?)
        }) is not { } value
            ? null
            : BooleanChoices.FirstOrDefault(choice => choice.Value == value);
        set
        {
            // BooleanChoices is empty for every kind except HDR, monitor power and topology, so
            // any pick for another kind is ignored.
            if (value is null || BooleanChoices.All(choice => choice.Value != value.Value))
            {
                return;
            }

            if (Assignment is null)
            {
                commitPendingBoolean?.Invoke(value.Value);
                return;
            }

            var changed = Assignment switch
            {
                HdrAssignment hdr when hdr.Enabled != value.Value => SetOrKeepHdr(hdr, value.Value),
                MonitorPowerAssignment power when power.PowerOn != value.Value => SetOrKeepPower(power, value.Value),
                WindowsTopologyAssignment topology when topology.Enabled != value.Value => SetOrKeepTopology(topology, value.Value),
                _ => false
            };
            if (changed)
            {
                RaiseValueChanged(nameof(SelectedBoolean));
            }
        }
    }

    public PresetScaleChoice? SelectedScale
    {
        // A stored percentage missing from ScaleChoices reads as null, leaving the selector blank.
        get => Assignment is ScaleAssignment scale ? ScaleChoices.FirstOrDefault(choice => choice.Percentage == scale.Percentage) : null;
        set
        {
            // No change is made when the assignment is not a scale, when the picked entry has no
            // percentage, or when the percentage is unchanged.
            if (Assignment is not ScaleAssignment assignment || value?.Percentage is not { } percentage || assignment.Percentage == percentage)
            {
                return;
            }

            assignment.Percentage = percentage;
            if (connectedEditor is not null)
            {
                connectedEditor.SelectedScale = connectedEditor.ScaleChoices.First(choice => choice.Percentage == percentage);
            }

            RaiseValueChanged(nameof(SelectedScale));
        }
    }

    public PresetResolutionChoice? SelectedResolution
    {
        get => Assignment is ResolutionAssignment resolution ? ResolutionChoices.FirstOrDefault(choice => choice.Width == resolution.Resolution.Width && choice.Height == resolution.Resolution.Height) : null;
        set
        {
            if (Assignment is not ResolutionAssignment assignment || value is null || value.Width is not { } width || value.Height is not { } height)
            {
                return;
            }

            // A ScreenResolution is built first so the equality check below compares width and
            // height together.
            var resolution = new ScreenResolution(width, height);
            if (assignment.Resolution == resolution)
            {
                return;
            }

            assignment.Resolution = resolution;
            if (connectedEditor is not null)
            {
                connectedEditor.SelectedResolution = connectedEditor.ResolutionChoices.First(choice => choice.Width == width && choice.Height == height);
            }

            // The refresh-rate list is re-announced so bindings re-read it from the connected
            // editor after its resolution selection was updated.
            Raise(nameof(RefreshRateChoices));
            RaiseValueChanged(nameof(SelectedResolution));
        }
    }

    public PresetRefreshRateChoice? SelectedRefreshRate
    {
        // Matched by exact hertz equality, so a stored rate not listed reads as null.
        get => Assignment is RefreshAssignment refreshAssignment ? RefreshRateChoices.FirstOrDefault(choice => choice.Hertz == refreshAssignment.Hertz) : null;
        set
        {
            // No change is made when the assignment is not a refresh rate, when the picked entry
            // has no hertz value, or when the rate is unchanged.
            if (Assignment is not RefreshAssignment assignment || value?.Hertz is not { } hertz || assignment.Hertz == hertz)
            {
                return;
            }

            assignment.Hertz = hertz;
            if (connectedEditor is not null)
            {
                connectedEditor.SelectedRefreshRate = connectedEditor.RefreshRateChoices.First(choice => choice.Hertz == hertz);
            }

            RaiseValueChanged(nameof(SelectedRefreshRate));
        }
    }

    public PresetSettingEditorViewModel(
        PresetAssignment? assignment,
        PresetSettingKind kind,
        string label,
        bool canEdit,
        PresetAssignmentViewModel? connectedEditor,
        PresetFeatureViewModel? featureEditor,
        Action<PresetSettingEditorViewModel> toggleEditor,
        Action<PresetSettingEditorViewModel> remove,
        Action changed,
        Action<byte>? commitPendingInput = null,
        Action<bool>? commitPendingBoolean = null)
    {
        Assignment = assignment;
        Kind = kind;
        Label = label;
        CanEdit = canEdit;
        this.connectedEditor = connectedEditor;
        this.featureEditor = featureEditor;
        this.toggleEditor = toggleEditor;
        this.remove = remove;
        this.changed = changed;
        this.commitPendingInput = commitPendingInput;
        this.commitPendingBoolean = commitPendingBoolean;
        // All four transitions are offered for every setting. SelectedTransition only uses them
        // when the assignment is continuous.
        TransitionChoices =
        [
            new PresetTransitionChoice(PresetTransition.Jump, Localizer.Translate("PresetTransitionJump")),
            new PresetTransitionChoice(PresetTransition.Direct, Localizer.Translate("PresetTransitionDirect")),
            new PresetTransitionChoice(PresetTransition.Smooth, Localizer.Translate("PresetTransitionSmooth")),
            new PresetTransitionChoice(PresetTransition.Fade, Localizer.Translate("PresetTransitionFade"))
        ];
        // Labels match those used by ValueCaption for the same flags, so the selected entry and
        // the caption read alike.
        BooleanChoices = kind switch
        {
            PresetSettingKind.Hdr => [new PresetBooleanChoice(true, Localizer.Translate("Enabled")), new PresetBooleanChoice(false, Localizer.Translate("Disabled"))],
            PresetSettingKind.MonitorPower => [new PresetBooleanChoice(true, Localizer.Translate("MonitorPowerOn")), new PresetBooleanChoice(false, Localizer.Translate("MonitorPowerStandby"))],
            PresetSettingKind.WindowsTopology => [new PresetBooleanChoice(true, Localizer.Translate("WindowsTopologyKeep")), new PresetBooleanChoice(false, Localizer.Translate("WindowsTopologyAbsent"))],
            _ => []
        };
        // CanEdit is fixed at construction, so the command's availability never changes for this
        // instance.
        EditCommand = new RelayCommand(() => toggleEditor(this), () => CanEdit);
        // No can-execute predicate is passed here, unlike EditCommand.
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    /// <summary>
    /// Edit mode is set from outside, typically by the owner in response to toggleEditor, rather
    /// than by EditCommand directly.
    /// </summary>
    public void SetEditing(bool value) => IsEditing = value;

    /// <summary>
    /// Raises notifications only and changes no state. It lets bindings re-read refresh choices and
    /// captions after the connected editor's data changes.
    /// </summary>
    public void RefreshAvailableChoices()
    {
        Raise(nameof(RefreshRateChoices));
        Raise(nameof(SelectedRefreshRate));
        Raise(nameof(ValueCaption));
        Raise(nameof(DisplayText));
        Raise(nameof(ValueSummary));
    }

    /// <summary>
    /// These helpers write unconditionally and return true. Change detection lives in the callers'
    /// when guards.
    /// </summary>
    private static bool SetOrKeepPercentage(BrightnessAssignment assignment, uint percentage)
    {
        assignment.Percentage = percentage;
        return true;
    }

    private static bool SetOrKeepValue(LegacyVcpAssignment assignment, uint value)
    {
        assignment.Value = value;
        return true;
    }

    private static bool SetOrKeepPercentage(VcpContinuousAssignment assignment, uint percentage)
    {
        assignment.Percentage = percentage;
        return true;
    }

    private static bool SetOrKeepPercentage(SaturationAssignment assignment, uint percentage)
    {
        assignment.Percentage = percentage;
        return true;
    }

    private static bool SetOrKeepHdr(HdrAssignment assignment, bool enabled)
    {
        assignment.Enabled = enabled;
        return true;
    }

    private static bool SetOrKeepPower(MonitorPowerAssignment assignment, bool powerOn)
    {
        assignment.PowerOn = powerOn;
        return true;
    }

    private static bool SetOrKeepTopology(WindowsTopologyAssignment assignment, bool enabled)
    {
        assignment.Enabled = enabled;
        return true;
    }

    /// <summary>
    /// Order matters: the edited property and the derived caption strings are announced first, then
    /// changed() runs so the owner sees the already-updated assignment.
    /// </summary>
    private void RaiseValueChanged(string property)
    {
        Raise(property);
        Raise(nameof(ValueCaption));
        Raise(nameof(DisplayText));
        Raise(nameof(ValueSummary));
        changed();
    }
}
