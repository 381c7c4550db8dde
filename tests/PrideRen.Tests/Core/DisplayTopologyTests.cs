/*
 * Tests how presets become display changes. PresetTopologyResolver builds enable and disable
 * lists, issues, and a preset without topology assignments. PresetDisplayModeValidation rejects
 * resolution and refresh pairs a monitor cannot run. DisplayLayoutPreservation recomputes display
 * bounds after a resize, and TopologySignature builds one key from a set of display ids. On builds
 * a display target and With builds a preset named "desk".
 */
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class DisplayTopologyTests
{
    private static DisplaysTarget On(params string[] ids) => new() { DisplayIds = ids };

    private static Preset With(params PresetAssignment[] assignments) => new() { Name = "desk", Assignments = [.. assignments] };

    [Fact]
    public void The_plan_enables_disables_and_implicitly_enables_monitors_the_preset_needs()
    {
        // B is disabled, and A is enabled through both "A" and "a". Brightness targets C and the
        // disabled B, power-off targets D, primary targets E, and input targets "c", a case
        // variant of C. Only C and E are expected as implicit candidates.
        var preset = With(
            new WindowsTopologyAssignment { Target = On("B"), Enabled = false },
            new WindowsTopologyAssignment { Target = On("A", "a") },
            new BrightnessAssignment { Target = On("C", "B"), Percentage = 40 },
            new MonitorPowerAssignment { Target = On("D"), PowerOn = false },
            new PrimaryDisplayAssignment { Target = On("E") },
            new InputAssignment { Target = On("c"), Input = 0x11 });
        var resolver = new PresetTopologyResolver();

        var candidates = resolver.GetImplicitEnableCandidates(preset);
        var plan = resolver.Resolve(preset, candidates);

        Assert.Equal(["C", "E"], candidates);
        Assert.Equal(["A", "C", "E"], plan.EnableMonitorIds);
        Assert.Equal(["B"], plan.DisableMonitorIds);
        Assert.Equal("E", plan.ExplicitPrimaryMonitorId);
        Assert.True(plan.IsValid);
        // The normal preset keeps the id, drops the topology assignments and holds copies, not the
        // same objects.
        Assert.DoesNotContain(plan.NormalPreset!.Assignments, assignment => assignment is WindowsTopologyAssignment);
        Assert.NotSame(preset.Assignments[2], plan.NormalPreset.Assignments[0]);
        Assert.Equal(preset.Id, plan.NormalPreset.Id);
    }

    [Fact]
    public void Conflicting_or_untargetable_topology_and_a_disabled_primary_are_issues()
    {
        // Disabling A and enabling "a" conflict, with the issue on "a". The all-connected target
        // and the blank id cannot be targeted and are both reported as "displays". A primary on
        // the disabled A is an issue on A.
        var plan = new PresetTopologyResolver().Resolve(With(
            new WindowsTopologyAssignment { Target = On("A"), Enabled = false },
            new WindowsTopologyAssignment { Target = On("a") },
            new WindowsTopologyAssignment { Target = new AllConnectedTarget() },
            new WindowsTopologyAssignment { Target = On(" ") },
            new PrimaryDisplayAssignment { Target = On("A") }));

        Assert.Equal(["A"], plan.DisableMonitorIds);
        Assert.Empty(plan.EnableMonitorIds);
        Assert.Equal(["a", "displays", "displays", "A"], plan.Issues.Select(issue => issue.MonitorId));
        Assert.All(plan.Issues, issue => Assert.Equal(MonitorOperationStatus.Unsupported, issue.Status));
        Assert.False(plan.IsValid);
    }

    [Fact]
    public void Several_primaries_are_an_issue_only_when_the_topology_changes()
    {
        // Two primaries alone are valid; adding one topology enable gives exactly one issue.
        var primaries = new PresetAssignment[] { new PrimaryDisplayAssignment { Target = On("A") }, new PrimaryDisplayAssignment { Target = On("B") } };
        var resolver = new PresetTopologyResolver();

        Assert.True(resolver.Resolve(With(primaries)).IsValid);
        Assert.Single(resolver.Resolve(With([.. primaries, new WindowsTopologyAssignment { Target = On("C") }])).Issues);
    }

    /// <summary>
    /// m1 runs 1920×1080 at 60 Hz, lists 1920×1080 and 2560×1440, and offers 60 and 144 Hz.
    /// </summary>
    private static MonitorSnapshot Monitor(DisplayModeState? modes = null) =>
        Snapshots.Monitor("m1", resolution: new ResolutionState(new ScreenResolution(1920, 1080), [new(1920, 1080), new(2560, 1440)])) with
        {
            DisplayModes = modes,
            RefreshRates = new RefreshRateState(60, [60, 144]),
        };

    /// <summary>
    /// The uncommented row: without a catalogue, 1920×1080 is the current resolution, whose rates
    /// include 144, and 143.9 is accepted.
    /// </summary>
    [Theory]
    [InlineData(2560, 1440, 144.0, true, "2560×1440@144Hz")] // the mode catalogue lists only 60 Hz there
    [InlineData(2560, 1440, 59.94, true, null)] // rounds to the listed 60 Hz
    [InlineData(2560, 1440, 144.0, false, "2560×1440@144Hz")] // no catalogue: only the current resolution's rates are known
    [InlineData(1920, 1080, 143.9, false, null)]
    [InlineData(1280, 720, 144.0, true, null)] // a resolution the monitor does not list is left to the resolution write
    public void Resolution_and_refresh_pairs_the_monitor_cannot_run_are_rejected(int width, int height, double hertz, bool withCatalogue, string? rejected)
    {
        // The catalogue: 1920×1080 at 144 Hz as the current mode, and 2560×1440 only at 60 Hz.
        var modes = new DisplayModeState(
            new ScreenDisplayMode(new ScreenResolution(1920, 1080), 144),
            [new(new(1920, 1080), 144), new(new(2560, 1440), 60)]);
        var preset = With(
            new ResolutionAssignment { Target = On("m1"), Resolution = new ScreenResolution(width, height) },
            new RefreshAssignment { Target = On("m1"), Hertz = hertz });
        var monitor = Monitor(withCatalogue ? modes : null);
        var resolution = new PresetKeyResolver().Resolve(preset, [monitor]);

        var result = PresetDisplayModeValidation.FindRejectedCombinedModes(resolution, new Dictionary<string, MonitorSnapshot> { ["m1"] = monitor });

        // Looking up "M1" finds the entry for m1, so the result ignores id case; a rejected pair
        // reads as width×height@rate Hz.
        Assert.Equal(rejected, result.GetValueOrDefault("M1"));
    }

    /// <summary>
    /// Bounds read as left, top, right, bottom: PRIMARY sits at the origin, LEFT and RIGHT are
    /// beside it, BELOW is under it, each 1920×1080.
    /// </summary>
    private static readonly DisplayLayoutEntry Left = new("LEFT", new DisplayBounds(-1920, 0, 0, 1080));
    private static readonly DisplayLayoutEntry Primary = new("PRIMARY", new DisplayBounds(0, 0, 1920, 1080));
    private static readonly DisplayLayoutEntry Right = new("RIGHT", new DisplayBounds(1920, 0, 3840, 1080));
    private static readonly DisplayLayoutEntry Below = new("BELOW", new DisplayBounds(0, 1080, 1920, 2160));

    [Fact]
    public void Resizing_a_display_shifts_the_displays_right_of_and_below_it()
    {
        // PRIMARY's right edge moves from 1920 to 2560, so RIGHT shifts 640 to 2560..4480. Its
        // bottom moves from 1080 to 1440, so BELOW shifts 360 to 1440..2520. Sizes stay the same.
        var layout = DisplayLayoutPreservation.Resize([Primary, Right, Below], "primary", 2560, 1440)!;

        Assert.Equal(
            [new(0, 0, 2560, 1440), new(2560, 0, 4480, 1080), new DisplayBounds(0, 1440, 1920, 2520)],
            layout.Select(entry => entry.Bounds));
    }

    [Fact]
    public void Resizing_a_display_left_of_the_primary_moves_the_layout_back_to_the_origin()
    {
        // LEFT keeps its right edge at 0 and grows leftward to -2560, so PRIMARY stays at the
        // origin. An unknown id or a zero width gives null.
        var layout = DisplayLayoutPreservation.Resize([Left, Primary], "LEFT", 2560, 1440)!;

        Assert.Equal([new(-2560, 0, 0, 1440), new DisplayBounds(0, 0, 1920, 1080)], layout.Select(entry => entry.Bounds));
        Assert.Null(DisplayLayoutPreservation.Resize([Primary], "missing", 800, 600));
        Assert.Null(DisplayLayoutPreservation.Resize([Primary], "PRIMARY", 0, 600));
    }

    [Fact]
    public void The_topology_signature_ignores_order_case_and_blank_ids()
    {
        // Ids are uppercased, blank ones dropped, sorted and joined with "|". Case variants of one
        // id are both kept, as MON_B appears twice.
        Assert.Equal("MON_A|MON_B|MON_B", TopologySignature.Compute(["mon_b", " ", "MON_A", "Mon_B"]));
    }
}
