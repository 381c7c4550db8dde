using App.Desktop;
using PrideRen.Core.Models;

namespace PrideRen.Tests.App;

// HotkeyText's gesture parsing takes WPF Key values, which cannot load here; these tests cover
// which hotkeys HotkeyManager registers and what a pressed hotkey does.
public class HotkeyTests
{
    private static HotkeyBinding Bind(HotkeyAction action, string gesture, DisplayTarget? target = null) =>
        new() { Action = action, Gesture = gesture, Target = target };

    [Fact]
    public void RegistersFixedActionsAndPresetsInPresetOrder()
    {
        var later = new Preset { Order = 2 };
        var unbound = new Preset { Order = 1 };
        var earlier = new Preset { Order = 0 };
        var settings = new AppSettings
        {
            Presets = [later, unbound, earlier],
            HotkeyBindings =
            [
                Bind(new BrightnessUpHotkeyAction(), "6|44", new AllConnectedTarget()),
                // A brightness binding that targets only some displays is not registered.
                Bind(new BrightnessDownHotkeyAction(), "6|45", new AllConnectedTarget { Except = ["DISPLAY2"] }),
                Bind(new ToggleKvmHotkeyAction(), "6|46"),
                Bind(new ApplyPresetHotkeyAction { PresetId = later.Id }, "6|47"),
                Bind(new ApplyPresetHotkeyAction { PresetId = earlier.Id }, "6|48"),
            ],
        };

        var registrations = HotkeyManager.BuildRegistrations(settings);

        Assert.Equal(
            new (int, string, Guid?)[] { (0xB001, "6|44", null), (0xB005, "6|46", null), (0xB100, "6|48", earlier.Id), (0xB101, "6|47", later.Id) },
            registrations.Select(r => (r.Id, r.Gesture, r.PresetId)));
    }

    [Fact]
    public void DispatchRunsTheBoundAction()
    {
        var settings = new AppSettings { HotkeyBrightnessStep = 7 };
        var presetId = Guid.NewGuid();
        var calls = new List<string>();
        Task Adjust(int step) { calls.Add($"brightness {step}"); return Task.CompletedTask; }
        Task Apply(Guid id) { calls.Add($"preset {id}"); return Task.CompletedTask; }

        void Press(HotkeyAction action, Guid? preset = null) =>
            HotkeyManager.Dispatch(new HotkeyRegistration(1, "6|44", preset, action), settings, Adjust,
                () => calls.Add("window"), Apply, () => { calls.Add("focus"); return Task.CompletedTask; });

        Press(new BrightnessUpHotkeyAction());
        Press(new BrightnessDownHotkeyAction());
        Press(new ToggleWindowHotkeyAction());
        Press(new ToggleFocusHotkeyAction());
        Press(new ToggleKvmHotkeyAction()); // no KVM callback: nothing happens
        Press(new ApplyPresetHotkeyAction(), presetId);

        Assert.Equal(new[] { "brightness 7", "brightness -7", "window", "focus", $"preset {presetId}" }, calls);
    }
}
