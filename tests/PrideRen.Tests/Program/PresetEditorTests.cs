/*
 * Tests the preset editor view models against one connected monitor, mon-A, which offers two
 * inputs. Each test opens a preset through Open, edits settings through the target's setting and
 * add-option view models, and then checks both the view models and the Preset they write into. The
 * gamma test builds a setting editor directly, without a preset editor.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.Program;

// The preset editor as the settings build it: one monitor editor per connected display, the
// preset's assignments grouped into a target per display.
public class PresetEditorTests
{
    /// <summary>
    /// Builds the one monitor editor that the preset editor gets: mon-A with inputs 0x11 and 0x0F,
    /// and 0x11 reported as current. inputIsInferred marks that current input as a guess, which
    /// makes an added input setting wait for a pick.
    /// </summary>
    private static PresetEditorViewModel Open(Preset preset, bool inputIsInferred = false)
    {
        var snapshot = Snapshots.Monitor("mon-A", inputs: [new InputSource(0x11, "HDMI 1", false), new InputSource(0x0F, "DP 1", false)], currentInput: 0x11)
            with { CurrentInputIsInferred = inputIsInferred };
        var monitor = new MonitorEditorViewModel(snapshot, new MonitorProfile { StableId = "mon-A" }, new FakeMonitors(), _ => { });
        return new PresetEditorViewModel(preset, [monitor]);
    }

    private static DisplaysTarget OnA() => new() { DisplayIds = ["mon-A"] };

    /// <summary>
    /// Single throws unless the editor has exactly one target and that target offers exactly one
    /// option of the kind, so each call also checks those counts.
    /// </summary>
    private static PresetAddSettingOptionViewModel Option(PresetEditorViewModel editor, PresetSettingKind kind) =>
        editor.Targets.Single().AddableSettings.Single(option => option.Kind == kind);

    [Fact]
    public void EditsABrightnessAssignmentAndAddsTheCurrentInput()
    {
        // Padding in the name and an out-of-range percentage are corrected on SyncToModel: " Work
        // " is stored as "Work" and 130 as 100.
        var preset = new Preset { Name = " Work ", Assignments = [new BrightnessAssignment { Target = OnA(), Percentage = 40 }] };
        var editor = Open(preset);

        var brightness = Assert.Single(Assert.Single(editor.Targets).Settings);
        Assert.Equal(PresetSettingKind.Brightness, brightness.Kind);
        brightness.NumericValue = 130;
        // The current input is not inferred here, so adding an input setting takes the current
        // input, 0x11, straight away.
        Option(editor, PresetSettingKind.Input).AddCommand.Execute(null);
        editor.SyncToModel();

        Assert.Equal("Work", preset.Name);
        Assert.Equal(100u, Assert.Single(preset.Assignments.OfType<BrightnessAssignment>()).Percentage);
        Assert.Equal(0x11, Assert.Single(preset.Assignments.OfType<InputAssignment>()).Input);
        Assert.Equal([PresetSettingKind.Brightness, PresetSettingKind.Input], editor.Targets.Single().Settings.Select(setting => setting.Kind));
    }

    [Fact]
    public void RemovingASettingDropsItAndOffersItAgain()
    {
        var preset = new Preset { Assignments = [new BrightnessAssignment { Target = OnA(), Percentage = 40 }] };
        var editor = Open(preset);

        // Removal reaches the preset at once; no SyncToModel call comes before the asserts.
        editor.Targets.Single().Settings.Single().RemoveCommand.Execute(null);

        Assert.Empty(preset.Assignments);
        Assert.Empty(editor.Targets.Single().Settings);
        Assert.Equal((byte)0x10, Option(editor, PresetSettingKind.Brightness).VcpCode);
    }

    [Fact]
    public void AnInferredInputWaitsForAPickBeforeItIsSaved()
    {
        var preset = new Preset();
        var editor = Open(preset, inputIsInferred: true);

        // With an inferred current input, the added setting stays pending. It has no assignment,
        // and the preset gets nothing until an input is chosen.
        Option(editor, PresetSettingKind.Input).AddCommand.Execute(null);
        var pending = Assert.Single(editor.Targets.Single().Settings);
        Assert.Null(pending.Assignment);
        Assert.True(pending.IsEditing);
        Assert.Empty(preset.Assignments);

        // Choosing DP 1 (0x0F) commits the assignment without a SyncToModel call.
        pending.SelectedInput = pending.InputChoices.Single(choice => choice.Code == 0x0F);

        Assert.Equal(0x0F, Assert.Single(preset.Assignments.OfType<InputAssignment>()).Input);
        Assert.NotNull(Assert.Single(editor.Targets.Single().Settings).Assignment);
    }

    [Fact]
    public void APendingInputKeepsOneTargetWhenItsMonitorDisconnects()
    {
        var editor = Open(new Preset(), inputIsInferred: true);
        Option(editor, PresetSettingKind.Input).AddCommand.Execute(null);

        // No snapshots remain, only the stored profile for mon-A. The pending input must not leave
        // the editor with zero targets, or with two, for that monitor.
        editor.ApplyMonitors([], [new MonitorProfile { StableId = "mon-A", LastKnownDisplayPath = "DISPLAY1" }]);

        Assert.Single(editor.Targets, target => target.MonitorId == "mon-A");
    }

    [Theory]
    [InlineData(1.23, 1.25)]
    [InlineData(2.0, 1.6)]
    [InlineData(double.NaN, 1.2)]
    public void GammaSnapsToSteps(double entered, double stored)
    {
        var gamma = new GammaAssignment { Target = OnA(), Factor = 1.2 };
        var changes = 0;
        // Only the last callback is counted; it fires once for each change that is stored.
        var setting = new PresetSettingEditorViewModel(gamma, PresetSettingKind.SoftwareGamma, "Gamma", true, null, null, _ => { }, _ => { }, () => changes++);

        setting.GammaFactor = entered;

        // Traced cases: 1.23 is stored as 1.25 and 2.0 as 1.6. NaN leaves the factor at 1.2 and
        // raises no change. Values are compared to six decimal places.
        Assert.Equal(stored, gamma.Factor, 6);
        Assert.Equal(double.IsNaN(entered) ? 0 : 1, changes);
    }
}
