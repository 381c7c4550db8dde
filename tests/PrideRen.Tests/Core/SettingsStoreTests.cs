/*
 * Tests JsonSettingsStore against a settings.json in a temporary directory for each test. It
 * covers a round trip of presets with typed assignments, targets and hotkey actions, and falling
 * back to a backup when the main file cannot be parsed. It also covers refusing a newer version on
 * load and on save, and migrating the old per-monitor dictionaries into assignments. Saving and
 * loading use separate store instances, so values have to survive through the file rather than in
 * memory.
 */
using System.Text.Json.Nodes;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("prideren-settings-").FullName;

    private string SettingsPath => Path.Combine(directory, "settings.json");

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public async Task Saved_settings_load_back_with_their_preset_assignments_and_targets()
    {
        // The same id is stored on the preset and on the hotkey action, so the load shows that the
        // link between them survives.
        var presetId = Guid.NewGuid();
        var settings = new AppSettings();
        settings.Presets.Add(new Preset
        {
            Id = presetId,
            Name = "Evening",
            Assignments =
            {
                new BrightnessAssignment { Target = new DisplaysTarget { DisplayIds = ["A"] }, Percentage = 30, Transition = PresetTransition.Seconds5 },
                new InputAssignment { Target = new AllConnectedTarget { Except = ["B"] }, Input = 0x11 },
                new ResolutionAssignment { Target = new DisplaysTarget { DisplayIds = ["A"] }, Resolution = new ScreenResolution(2560, 1440) },
                new WindowsTopologyAssignment { Target = new DisplaysTarget { DisplayIds = ["B"] }, Enabled = false },
            }
        });
        settings.HotkeyBindings.Add(new HotkeyBinding
        {
            Action = new ApplyPresetHotkeyAction { PresetId = presetId },
            Target = new AllConnectedTarget(),
            Gesture = "Ctrl+Alt+E"
        });

        await new JsonSettingsStore(SettingsPath).SaveAsync(settings);
        var loaded = await new JsonSettingsStore(SettingsPath).LoadAsync();

        var preset = Assert.Single(loaded.Presets);
        Assert.Equal("Evening", preset.Name);
        // Assert.Collection checks order as well as type, so each assignment must come back as its
        // own subtype, in the order it was added.
        Assert.Collection(preset.Assignments,
            a =>
            {
                var brightness = Assert.IsType<BrightnessAssignment>(a);
                Assert.Equal((30u, PresetTransition.Seconds5), (brightness.Percentage, brightness.Transition));
                Assert.Equal(["A"], Assert.IsType<DisplaysTarget>(a.Target).DisplayIds);
            },
            a =>
            {
                Assert.Equal(0x11, Assert.IsType<InputAssignment>(a).Input);
                Assert.Equal(["B"], Assert.IsType<AllConnectedTarget>(a.Target).Except);
            },
            a => Assert.Equal(new ScreenResolution(2560, 1440), Assert.IsType<ResolutionAssignment>(a).Resolution),
            a => Assert.False(Assert.IsType<WindowsTopologyAssignment>(a).Enabled));
        var binding = Assert.Single(loaded.HotkeyBindings);
        Assert.Equal(presetId, Assert.IsType<ApplyPresetHotkeyAction>(binding.Action).PresetId);
        // A target saved as an AllConnectedTarget with no exceptions must still count as exactly
        // all connected after the load.
        Assert.True(binding.HasExactAllConnectedTarget());
    }

    [Fact]
    public async Task A_corrupt_settings_file_falls_back_to_the_backup()
    {
        var store = new JsonSettingsStore(SettingsPath);
        // The only other copy of this preset is whatever this save left behind, so the load must
        // read that copy once settings.json fails to parse.
        await store.SaveAsync(new AppSettings { Presets = { new Preset { Name = "Kept" } } });
        await File.WriteAllTextAsync(SettingsPath, "{ not json");

        var loaded = await store.LoadAsync();

        Assert.Equal("Kept", Assert.Single(loaded.Presets).Name);
    }

    [Fact]
    public async Task Settings_of_a_newer_version_are_refused_on_load_and_save()
    {
        await File.WriteAllTextAsync(SettingsPath, """{ "Version": 20 }""");
        var store = new JsonSettingsStore(SettingsPath);

        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
        // The store refuses to write settings stamped with version 20, not only to read them.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(new AppSettings { Version = 20 }));
    }

    [Fact]
    public async Task Legacy_preset_dictionaries_become_assignments_and_values_are_normalised()
    {
        // A version 11 file in the older shape, with inputs and feature values keyed by monitor id
        // instead of assignments.
        var json = new JsonObject
        {
            ["Version"] = 11,
            ["Presets"] = new JsonArray(new JsonObject
            {
                ["Name"] = "Old",
                ["InputsByMonitorId"] = new JsonObject { ["A"] = 17 },
                ["FeatureValuesByMonitorId"] = new JsonObject { ["A"] = new JsonObject { ["16"] = 150, ["18"] = 60 } },
                ["PrimaryMonitorId"] = "A",
            }),
        };
        await File.WriteAllTextAsync(SettingsPath, json.ToJsonString());

        var preset = Assert.Single((await new JsonSettingsStore(SettingsPath).LoadAsync()).Presets);

        Assert.Contains(preset.Assignments, a => a is InputAssignment { Input: 17 });
        // The feature map's keys are decimal codes. Code 16 with 150 is expected to become a
        // brightness assignment capped at 100 with an instant transition. Code 18, which is 0x12,
        // is expected to stay a LegacyVcpAssignment with value 60.
        Assert.Contains(preset.Assignments, a => a is BrightnessAssignment { Percentage: 100, Transition: PresetTransition.Instant });
        Assert.Contains(preset.Assignments, a => a is LegacyVcpAssignment { Code: 0x12, Value: 60 });
        Assert.Contains(preset.Assignments, a => a is PrimaryDisplayAssignment { Target: DisplaysTarget { DisplayIds: ["A"] } });
        // After migration, the legacy dictionary is no longer kept on the preset.
        Assert.Null(preset.LegacyInputsByMonitorId);
    }
}
