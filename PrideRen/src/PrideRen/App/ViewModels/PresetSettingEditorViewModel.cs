/*
 * Wraps one preset assignment, or none for a row still waiting for a value, together with its
 * setting kind. It exposes per-kind flags so the view can pick an editor, choice lists read from
 * the connected editor, and captions built from the assignment. Each value setter mutates the
 * assignment in place, mirrors the pick into the connected or feature editor, raises notifications
 * for every caption that depends on it, and only then calls the change callback. When there is no
 * assignment, input and on/off picks go to the pending-commit callbacks instead, and Assignment
 * stays null. The edit and remove commands pass this row to callbacks owned by the caller.
 */
namespace PrideRen.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using global::App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using Strings = PrideRen.App.Localization.StringCatalog;

public sealed class PresetSettingEditorViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for IsEditing; the only way to change it from outside is SetEditing.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Source of the live input, scale, resolution and refresh choices. When it is null every
    /// choice list is empty and captions use their fallback text.
    /// </summary>
    private readonly PresetAssignmentViewModel? connectedEditor;
    /// <summary>
    /// Only NumericValue writes to it, mirroring each clamped percentage it stores.
    /// </summary>
    private readonly PresetFeatureViewModel? featureEditor;
    private readonly Action<PresetSettingEditorViewModel> toggleEditor;
    private readonly Action<PresetSettingEditorViewModel> remove;
    /// <summary>
    /// Called after each successful change, once all property notifications for that change have
    /// been raised.
    /// </summary>
    private readonly Action changed;
    /// <summary>
    /// Used only when Assignment is null. It receives the chosen input code, and the row itself is
    /// not changed.
    /// </summary>
    private readonly Action<byte>? commitPendingInput;
    /// <summary>
    /// Used only when Assignment is null. It receives the chosen on/off value, and the row itself
    /// is not changed.
    /// </summary>
    private readonly Action<bool>? commitPendingBoolean;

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
        // Fixed list in display order. The SelectedTransition setter rejects any value that is not
        // in it.
        TransitionChoices =
        [
            new PresetTransitionChoice(PresetTransition.Instant,
                Localizer.Format(Strings.TransitionImmediate)),
            new PresetTransitionChoice(PresetTransition.Seconds10,
                Localizer.Format(Strings.TransitionSlow)),
            new PresetTransitionChoice(PresetTransition.Seconds5,
                Localizer.Format(Strings.TransitionRegular)),
            new PresetTransitionChoice(PresetTransition.Seconds2,
                Localizer.Format(Strings.TransitionQuick)),
        ];
        // Only HDR, monitor power and topology rows get two entries. Every other kind gets an
        // empty list, so SelectedBoolean can never be set for it. For topology, true maps to
        // mirror mode and false to extend mode.
        BooleanChoices = kind switch
        {
            PresetSettingKind.Hdr =>
            [
                new PresetBooleanChoice(true, Localizer.Format(Strings.HdrOn)),
                new PresetBooleanChoice(false, Localizer.Format(Strings.HdrOff)),
            ],
            PresetSettingKind.MonitorPower =>
            [
                new PresetBooleanChoice(true, Localizer.Format(Strings.MonitorPowerOn)),
                new PresetBooleanChoice(false, Localizer.Format(Strings.MonitorPowerOff)),
            ],
            PresetSettingKind.WindowsTopology =>
            [
                new PresetBooleanChoice(true, Localizer.Format(Strings.WindowsMirrorMode)),
                new PresetBooleanChoice(false, Localizer.Format(Strings.WindowsExtendMode)),
            ],
            _ => [],
        };
        // CanEdit is fixed at construction, so the command's enabled state never changes after
        // that. Removing has no such guard.
        EditCommand = new RelayCommand(() => toggleEditor(this), () => CanEdit);
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public PresetAssignment? Assignment { get; }
    public PresetSettingKind Kind { get; }
    public string Label { get; }
    public bool CanEdit { get; }

    /// <summary>
    /// Only the three VCP assignment types carry a code. Every other type, and a null assignment,
    /// yields null.
    /// </summary>
    public byte? VcpCode => Assignment switch
    {
        LegacyVcpAssignment assignment => assignment.Code,
        VcpContinuousAssignment assignment => assignment.Code,
        VcpDiscreteAssignment assignment => assignment.Code,
        _ => null,
    };

    public bool IsVolume => VcpCodeLookup.IsVolumeCode(VcpCode);
    public bool IsRedChannel => ChannelCodes.IsRedChannel(VcpCode);
    public bool IsGreenChannel => ChannelCodes.IsGreenChannel(VcpCode);
    public bool IsBlueChannel => ChannelCodes.IsBlueChannel(VcpCode);

    public bool IsEditing
    {
        get => editing;
        private set => Set(ref editing, value);
    }

    public bool IsInput => Kind == PresetSettingKind.Input;
    public bool IsGamma => Kind == PresetSettingKind.SoftwareGamma;

    /// <summary>
    /// These kinds edit through NumericValue. That setter is chosen by assignment type, so VCP
    /// assignments use it as well.
    /// </summary>
    public bool IsNumeric => Kind is PresetSettingKind.Brightness or PresetSettingKind.Volume
        or PresetSettingKind.Saturation;

    public bool IsScale => Kind == PresetSettingKind.Scale;
    public bool IsResolution => Kind == PresetSettingKind.Resolution;
    public bool IsRefresh => Kind == PresetSettingKind.Refresh;
    public bool IsPrimaryDisplay => Kind == PresetSettingKind.PrimaryDisplay;

    public bool IsBooleanChoice => Kind is PresetSettingKind.Hdr
        or PresetSettingKind.MonitorPower or PresetSettingKind.WindowsTopology;

    /// <summary>
    /// A topology row created before any value was picked. Only in this state does the hint below
    /// have text.
    /// </summary>
    public bool IsPendingWindowsTopology =>
        Assignment is null && Kind == PresetSettingKind.WindowsTopology;

    public string PendingWindowsTopologyHint => IsPendingWindowsTopology
        ? Localizer.Format(Strings.WindowsTopologyPendingSupportHint)
        : string.Empty;

    /// <summary>
    /// Only continuous assignments carry a Transition, and the transition picker is meaningful only
    /// for them.
    /// </summary>
    public bool SupportsTransition => Assignment is ContinuousPresetAssignment;

    /// <summary>
    /// Rebuilt on every read from the connected editor, dropping entries that have no code. The
    /// view therefore sees new choices only when a notification for this property, or for a
    /// selection, is raised.
    /// </summary>
    public IReadOnlyList<InputChoice> InputChoices =>
        connectedEditor?.Choices.Where(choice => choice.Code is not null).ToArray()
        ?? Array.Empty<InputChoice>();

    public IReadOnlyList<PresetScaleChoice> ScaleChoices =>
        connectedEditor?.ScaleChoices.Where(choice => choice.Percentage is not null).ToArray()
        ?? Array.Empty<PresetScaleChoice>();

    public IReadOnlyList<PresetResolutionChoice> ResolutionChoices =>
        connectedEditor?.ResolutionChoices.Where(choice =>
            choice.Width is not null && choice.Height is not null).ToArray()
        ?? Array.Empty<PresetResolutionChoice>();

    public IReadOnlyList<PresetRefreshRateChoice> RefreshRateChoices =>
        connectedEditor?.RefreshRateChoices.Where(choice => choice.Hertz is not null).ToArray()
        ?? Array.Empty<PresetRefreshRateChoice>();

    public IReadOnlyList<PresetTransitionChoice> TransitionChoices { get; }
    public IReadOnlyList<PresetBooleanChoice> BooleanChoices { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand RemoveCommand { get; }

    /// <summary>
    /// Maps each assignment type to its caption. Brightness 75 gives "75%", resolution 1920 by 1080
    /// gives "1920x1080", and refresh 59.94 gives "59.94Hz" because the 0.### format trims zeros.
    /// An input code with no matching choice falls back to the custom-input text formatted with
    /// that code. A null assignment gives the placeholder for its kind, or an empty string, and an
    /// empty string makes DisplayText show only the label.
    /// </summary>
    public string ValueCaption => Assignment switch
    {
        InputAssignment input =>
            connectedEditor?.Choices.FirstOrDefault(choice =>
                choice.Code is not null && choice.Code.Value == input.Input)?.Name
            ?? Localizer.Format(Strings.CommandCustomInput, input.Input),
        BrightnessAssignment brightness => string.Create(CultureInfo.InvariantCulture, $"{brightness.Percentage}%"),
        LegacyVcpAssignment legacy => string.Create(CultureInfo.InvariantCulture, $"{legacy.Value}%"),
        VcpContinuousAssignment => string.Create(CultureInfo.InvariantCulture, $"{(Assignment as VcpContinuousAssignment)!.Percentage}%"),
        VcpDiscreteAssignment => ((Assignment as VcpDiscreteAssignment)!.Value).ToString(CultureInfo.InvariantCulture),
        ScaleAssignment => string.Create(CultureInfo.InvariantCulture, $"{(Assignment as ScaleAssignment)!.Percentage}%"),
        ResolutionAssignment => string.Create(CultureInfo.InvariantCulture,
            $"{((ResolutionAssignment)Assignment).Resolution.Width}x{((ResolutionAssignment)Assignment).Resolution.Height}"),
        RefreshAssignment => string.Create(CultureInfo.InvariantCulture,
            $"{(Assignment as RefreshAssignment)!.Hertz.ToString("0.###", CultureInfo.CurrentCulture)}Hz"),
        PrimaryDisplayAssignment => string.Empty,
        HdrAssignment => Localizer.Format(((HdrAssignment)Assignment).Enabled ? Strings.HdrOn : Strings.HdrOff),
        SaturationAssignment => string.Create(CultureInfo.InvariantCulture, $"{((SaturationAssignment)Assignment).Percentage}%"),
        GammaAssignment => $"{((GammaAssignment)Assignment).Factor:0.###}",
        MonitorPowerAssignment => Localizer.Format(((MonitorPowerAssignment)Assignment).PowerOn
            ? Strings.MonitorPowerOn : Strings.MonitorPowerOff),
        WindowsTopologyAssignment entry => Localizer.Format(entry.Enabled
            ? Strings.WindowsMirrorMode : Strings.WindowsExtendMode),
        _ => Kind == PresetSettingKind.Input
            ? Localizer.Format(Strings.CommandCustomInputPlaceholder)
            : Kind == PresetSettingKind.WindowsTopology
            ? Localizer.Format(Strings.WindowsTopologyPendingValue)
            : Kind == PresetSettingKind.MonitorPower
            ? Localizer.Format(Strings.MonitorPowerPendingValue)
            : string.Empty,
    };

    /// <summary>
    /// Reads 1.0 when the row is not a gamma assignment.
    /// </summary>
    public double GammaFactor
    {
        get => (Assignment as GammaAssignment)?.Factor ?? 1.0;
        set
        {
            // Ignores writes to rows that are not gamma and ignores NaN or infinite values.
            if (Assignment is not GammaAssignment assignment || !double.IsFinite(value)) return;
            // Snaps to steps of 0.05 and then clamps to the range 1.0 to 1.6. For example, 1.23
            // becomes 24.6 steps, which rounds to 25 and gives 1.25. A value of 2.0 snaps to 2.0
            // and is clamped to 1.6.
            var snapped = Math.Clamp(Math.Round(value / 0.05,
                MidpointRounding.AwayFromZero) * 0.05,
                1.0, 1.6);
            // The tolerance stops floating-point noise in the snapped value from counting as a
            // change and raising notifications again.
            if (Math.Abs(assignment.Factor - snapped) < 0.000001) return;
            assignment.Factor = snapped;
            Raise(nameof(GammaFactor)); Raise(nameof(ValueCaption)); Raise(nameof(DisplayText)); Raise(nameof(ValueSummary)); changed();
        }
    }

    /// <summary>
    /// Immediate maps to an empty string, so the captions below add no transition suffix for it.
    /// </summary>
    public string TransitionSummary => Assignment is ContinuousPresetAssignment continuous
        ? continuous.Transition switch
        {
            PresetTransition.Instant => string.Empty,
            PresetTransition.Seconds10 => Localizer.Format(Strings.TransitionSlow),
            PresetTransition.Seconds5 => Localizer.Format(Strings.TransitionRegular),
            PresetTransition.Seconds2 => Localizer.Format(Strings.TransitionQuick),
            _ => string.Empty,
        }
        : string.Empty;

    /// <summary>
    /// Joins the label, the caption and, when present, the transition text with the localized
    /// separator. For example, Brightness, 75% and Slow give the three parts separated twice. An
    /// empty caption shows the label alone, even if a transition is set.
    /// </summary>
    public string DisplayText => string.IsNullOrEmpty(ValueCaption)
        ? Label
        : Label + Strings.SettingValueSeparator + ValueCaption
            + (string.IsNullOrEmpty(TransitionSummary)
                ? string.Empty : Strings.SettingValueSeparator + TransitionSummary);

    /// <summary>
    /// Same as DisplayText but without the label, and it still returns the caption when the caption
    /// is empty.
    /// </summary>
    public string ValueSummary => string.IsNullOrEmpty(TransitionSummary)
        ? ValueCaption
        : ValueCaption + Strings.SettingValueSeparator + TransitionSummary;

    public PresetTransitionChoice? SelectedTransition
    {
        // Returns the choice whose value equals the assignment's transition, or null for rows that
        // are not continuous.
        get => (Assignment as ContinuousPresetAssignment)?.Transition is { } transition
            ? TransitionChoices.FirstOrDefault(choice => choice.Value == transition)
            : null;
        set
        {
            // Ignores null, values outside TransitionChoices, assignments that are not continuous,
            // and picks that equal the current value.
            if (value is null || TransitionChoices.All(choice => choice.Value != value.Value)
                || Assignment is not ContinuousPresetAssignment continuous
                || continuous.Transition == value.Value) return;
            continuous.Transition = value.Value;
            Raise(nameof(SelectedTransition));
            Raise(nameof(TransitionSummary));
            Raise(nameof(DisplayText));
            Raise(nameof(ValueSummary));
            changed();
        }
    }

    public InputChoice? SelectedInput
    {
        // Returns null when the stored code is not among the connected editor's current coded
        // choices.
        get => (Assignment as InputAssignment)?.Input is { } value
            ? InputChoices.FirstOrDefault(choice => choice.Code is not null && choice.Code.Value == value)
            : null;
        set
        {
            // Rejects choices without a code and codes not in the current list. Because
            // InputChoices is filtered from the same Choices list, the First call below always
            // finds a match.
            if (value?.Code is not { } code || InputChoices.All(choice => choice.Code != code)) return;
            // A pending row hands the code to its owner and raises nothing here.
            if (Assignment is null)
            {
                commitPendingInput?.Invoke(code);
                return;
            }
            if (Assignment is not InputAssignment assignment || assignment.Input == code) return;
            assignment.Input = code;
            // Keeps the connected editor's selection in step with the preset value.
            if (connectedEditor is not null) connectedEditor.Selected =
                connectedEditor.Choices.First(choice => choice.Code is not null && choice.Code.Value == code);
            Raise(nameof(SelectedInput)); Raise(nameof(ValueCaption)); Raise(nameof(DisplayText)); Raise(nameof(ValueSummary)); changed();
        }
    }

    public uint NumericValue
    {
        // Reads 0 for assignments that are not numeric.
        get => Assignment switch
        {
            BrightnessAssignment assignment => assignment.Percentage,
            LegacyVcpAssignment assignment => assignment.Value,
            VcpContinuousAssignment assignment => assignment.Percentage,
            SaturationAssignment assignment => assignment.Percentage,
            _ => 0,
        };
        set
        {
            // Clamps to 100. For example, 130 is stored as 100.
            var bounded = Math.Min(value, 100u);
            // Each guard runs its setter only when the value really differs. The helpers return
            // true so that an arm can both assign and report the change.
            var changedValue = Assignment switch
            {
                BrightnessAssignment assignment when assignment.Percentage != bounded => setPercentage(assignment, bounded),
                LegacyVcpAssignment assignment when assignment.Value != bounded => setVcp(assignment, bounded),
                VcpContinuousAssignment assignment when assignment.Percentage != bounded => setContinuous(assignment, bounded),
                SaturationAssignment assignment when assignment.Percentage != bounded => setSaturation(assignment, bounded),
                _ => false,
            };
            if (!changedValue) return;
            // Mirrors the clamped value, not the raw input.
            if (featureEditor is not null) featureEditor.Value = bounded;
            Raise(nameof(NumericValue)); Raise(nameof(ValueCaption)); Raise(nameof(DisplayText)); Raise(nameof(ValueSummary)); changed();
        }
    }

    public PresetBooleanChoice? SelectedBoolean
    {
        // Projects the supported assignment types to a nullable bool, then returns the matching
        // choice. Any other type yields null.
        get => Assignment switch
        {
            HdrAssignment hdr => hdr.Enabled,
            MonitorPowerAssignment monitorPower => monitorPower.PowerOn,
            WindowsTopologyAssignment topology => topology.Enabled,
            _ => (bool?)null,
        } is { } value
            ? BooleanChoices.FirstOrDefault(choice => choice.Value == value)
            : null;
        set
        {
            // Rejects values outside BooleanChoices, which blocks every kind except the three
            // on/off kinds.
            if (value is null || BooleanChoices.All(choice => choice.Value != value.Value)) return;
            // A pending row forwards the value to its owner and raises nothing.
            if (Assignment is null)
            {
                commitPendingBoolean?.Invoke(value.Value);
                return;
            }
            // Only a real change on a matching type mutates the assignment. Anything else leaves
            // the row unchanged and raises nothing.
            var changedValue = Assignment switch
            {
                HdrAssignment hdr when hdr.Enabled != value.Value => setHdr(hdr, value.Value),
                MonitorPowerAssignment monitorPower when monitorPower.PowerOn != value.Value =>
                    setMonitorPower(monitorPower, value.Value),
                WindowsTopologyAssignment topology when topology.Enabled != value.Value =>
                    setWindowsTopology(topology, value.Value),
                _ => false,
            };
            if (!changedValue) return;
            Raise(nameof(SelectedBoolean)); Raise(nameof(ValueCaption)); Raise(nameof(DisplayText)); Raise(nameof(ValueSummary)); changed();
        }
    }

    public PresetScaleChoice? SelectedScale
    {
        // Matches a choice on percentage and returns null when the current list has no such entry.
        get => Assignment is ScaleAssignment scale
            ? ScaleChoices.FirstOrDefault(choice => choice.Percentage == scale.Percentage)
            : null;
        set
        {
            // Ignores rows that are not scale, choices without a percentage, and unchanged values.
            if (Assignment is not ScaleAssignment scale || value?.Percentage is not { } percentage
                || scale.Percentage == percentage) return;
            scale.Percentage = percentage;
            if (connectedEditor is not null) connectedEditor.SelectedScale =
                connectedEditor.ScaleChoices.First(choice => choice.Percentage == percentage);
            Raise(nameof(SelectedScale)); Raise(nameof(ValueCaption)); Raise(nameof(DisplayText)); Raise(nameof(ValueSummary)); changed();
        }
    }

    public PresetResolutionChoice? SelectedResolution
    {
        // Returns the choice whose width and height both equal the stored resolution, or null when
        // there is none.
        get => Assignment is ResolutionAssignment resolution
            ? ResolutionChoices.FirstOrDefault(choice =>
                choice.Width == resolution.Resolution.Width && choice.Height == resolution.Resolution.Height)
            : null;
        set
        {
            // Both dimensions must be present before a resolution is built from them.
            if (Assignment is not ResolutionAssignment resolution || value is null
                || value.Width is not { } width || value.Height is not { } height) return;
            var next = new ScreenResolution(width, height);
            if (resolution.Resolution == next) return;
            resolution.Resolution = next;
            // Keeps the connected editor's resolution selection in step with the preset value.
            if (connectedEditor is not null) connectedEditor.SelectedResolution =
                connectedEditor.ResolutionChoices.First(choice => choice.Width == width && choice.Height == height);
            Raise(nameof(SelectedResolution));
            // Raised so the view re-reads the refresh list from the connected editor after its
            // resolution selection has been changed.
            Raise(nameof(RefreshRateChoices));
            Raise(nameof(ValueCaption));
            Raise(nameof(DisplayText));
            Raise(nameof(ValueSummary));
            changed();
        }
    }

    public PresetRefreshRateChoice? SelectedRefreshRate
    {
        // Compares hertz exactly, so a stored rate missing from the current list shows no
        // selection.
        get => Assignment is RefreshAssignment refresh
            ? RefreshRateChoices.FirstOrDefault(choice => choice.Hertz == refresh.Hertz)
            : null;
        set
        {
            // Ignores rows that are not refresh, choices without hertz, and unchanged rates.
            if (Assignment is not RefreshAssignment refresh || value?.Hertz is not { } hertz
                || refresh.Hertz == hertz) return;
            refresh.Hertz = hertz;
            if (connectedEditor is not null) connectedEditor.SelectedRefreshRate =
                connectedEditor.RefreshRateChoices.First(choice => choice.Hertz == hertz);
            Raise(nameof(SelectedRefreshRate)); Raise(nameof(ValueCaption)); Raise(nameof(DisplayText)); Raise(nameof(ValueSummary)); changed();
        }
    }

    /// <summary>
    /// The owner calls this, typically from its toggle callback, to show or hide this row's editor.
    /// </summary>
    public void SetEditing(bool value) => IsEditing = value;

    /// <summary>Refreshes selected values and captions after live display options are loaded.</summary>
    public void RefreshAvailableChoices()
    {
        // Re-raising the selections makes bindings match the stored values against the newly
        // loaded choice lists.
        Raise(nameof(SelectedResolution));
        Raise(nameof(SelectedRefreshRate));
        Raise(nameof(ValueCaption));
        Raise(nameof(DisplayText));
        Raise(nameof(ValueSummary));
    }

    /// <summary>
    /// This and the helpers below always return true, so each can serve as a switch-expression arm
    /// that mutates the assignment and reports the change in one step.
    /// </summary>
    private static bool setPercentage(BrightnessAssignment assignment, uint value)
    {
        assignment.Percentage = value;
        return true;
    }

    private static bool setVcp(LegacyVcpAssignment assignment, uint value)
    {
        assignment.Value = value;
        return true;
    }

    private static bool setContinuous(VcpContinuousAssignment assignment, uint value)
    {
        assignment.Percentage = value;
        return true;
    }

    private static bool setSaturation(SaturationAssignment assignment, uint value)
    {
        assignment.Percentage = value;
        return true;
    }

    private static bool setHdr(HdrAssignment assignment, bool value)
    {
        assignment.Enabled = value;
        return true;
    }

    private static bool setMonitorPower(MonitorPowerAssignment assignment, bool value)
    {
        assignment.PowerOn = value;
        return true;
    }

    private static bool setWindowsTopology(WindowsTopologyAssignment assignment, bool value)
    {
        assignment.Enabled = value;
        return true;
    }
}
