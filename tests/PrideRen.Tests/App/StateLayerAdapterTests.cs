using Adapters;
using App.Desktop;
using PrideRen.Core.Models;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.App;

/// <summary>
/// Tests the application layer controller and the brightness scheduler against LayerStack, which
/// supplies the layer coordinator, monitor values, snapshots and a write journal. The controller
/// class is its own snapshot source and hands the stack's snapshots to the controller.
/// </summary>
public class ApplicationLayerControllerTests : IMonitorSnapshotSource
{
    private readonly LayerStack stack = new();
    private readonly ApplicationLayerController controller;

    public ApplicationLayerControllerTests() => controller = new ApplicationLayerController(stack.Coordinator, this);

    public IReadOnlyList<MonitorSnapshot> GetSnapshots() => stack.Snapshots;

    [Fact]
    public async Task The_application_layer_is_tracked_while_active_and_restored_on_deactivation()
    {
        var id = Guid.NewGuid();
        // LayerStack.Preset(90) makes a preset that sets brightness to 90.
        await controller.ActivateAsync(id, LayerStack.Preset(90));

        Assert.Equal(id, controller.ActiveLayerId);
        Assert.Equal(StateLayerPriority.Application, controller.ActiveLayer!.Priority);
        Assert.Equal(90u, stack.Brightness());

        await controller.DeactivateAsync();

        Assert.Null(controller.ActiveLayerId);
        // Deactivating the layer restores the baseline of 70 that was there before activation.
        Assert.Equal(70u, stack.Brightness());
    }

    [Fact]
    public async Task A_preset_with_no_layer_setting_is_not_tracked_and_abandoning_leaves_the_display_as_it_is()
    {
        // A preset that only changes scale creates no layer, so nothing is tracked.
        await controller.ActivateAsync(Guid.NewGuid(), new Preset { Assignments = [new ScaleAssignment { Target = new DisplaysTarget { DisplayIds = ["mon_a"] }, Percentage = 125 }] });
        Assert.Null(controller.ActiveLayerId);

        await controller.ActivateAsync(Guid.NewGuid(), LayerStack.Preset(90));
        // Abandoning drops the tracked layer without writing, so brightness stays at 90.
        await controller.AbandonAsync();

        Assert.Null(controller.ActiveLayerId);
        Assert.Equal(90u, stack.Brightness());
    }

    [Fact]
    public async Task A_deactivation_that_does_not_complete_keeps_the_layer_tracked_for_a_retry()
    {
        var id = Guid.NewGuid();
        await controller.ActivateAsync(id, LayerStack.Preset(90));

        // An already cancelled token makes deactivation throw, and the layer is still tracked, so
        // the plain retry below clears it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => controller.DeactivateAsync(new CancellationToken(true)));
        Assert.Equal(id, controller.ActiveLayerId);

        await controller.DeactivateAsync();
        Assert.Null(controller.ActiveLayerId);
    }
}

public class BrightnessSchedulerTests
{
    private readonly LayerStack stack = new();
    private readonly TestLog log = new();
    /// <summary>
    /// Idle dimming is on, with a five-minute timeout and an idle brightness of 10.
    /// </summary>
    private readonly AppSettings settings = new() { IdleDimmingEnabled = true, IdleTimeoutMinutes = 5, IdleBrightness = 10 };
    private readonly List<MonitorGroup> displays = [new("mon_a", "A", true), new("mon_b", "B", true)];
    private TimeSpan idle;
    private int changes;

    /// <summary>
    /// The scheduler reads idle time from the idle field and a clock fixed at noon, with no
    /// full-screen window and no media; each change callback adds to changes.
    /// </summary>
    private BrightnessScheduler Create() => new(
        settings, stack.Control, () => displays, () => { changes++; return Task.CompletedTask; }, log, stack.Coordinator, () => stack.Snapshots,
        idleTime: () => idle, fullScreenActive: () => false, mediaActive: () => false, currentTime: () => new TimeOnly(12, 0));

    [Fact]
    public async Task Idle_dimming_dims_opted_in_displays_and_restores_them_when_activity_returns()
    {
        // Only mon_a opts in to idle dimming.
        settings.Monitors.Add(new MonitorProfile { StableId = "mon_a", IdleDimmingEnabled = true });
        using var scheduler = Create();

        idle = TimeSpan.FromMinutes(6);
        await scheduler.RefreshAsync(CancellationToken.None);
        // Six idle minutes pass the five-minute timeout: mon_a is dimmed to 10, while mon_b, not
        // opted in, stays at 80.
        Assert.Equal((10u, 80u), (stack.Brightness("mon_a"), stack.Brightness("mon_b")));

        idle = TimeSpan.Zero;
        await scheduler.RefreshAsync(CancellationToken.None);
        Assert.Equal(70u, stack.Brightness("mon_a"));
        // Two changes were reported: one for the dim and one for the restore.
        Assert.Equal(2, changes);
        Assert.Empty(log.Errors);
    }

    [Fact]
    public async Task A_restore_that_fails_is_retried_on_the_next_active_tick()
    {
        settings.Monitors.Add(new MonitorProfile { StableId = "mon_a", IdleDimmingEnabled = true });
        using var scheduler = Create();
        idle = TimeSpan.FromMinutes(6);
        await scheduler.RefreshAsync(CancellationToken.None);

        idle = TimeSpan.Zero;
        // The failed monitor status makes the restore fail and log one error, so the next active
        // tick tries again.
        stack.Monitors.Status = MonitorOperationStatus.Failed;
        await scheduler.RefreshAsync(CancellationToken.None);
        Assert.Single(log.Errors);

        stack.Monitors.Status = MonitorOperationStatus.Success;
        await scheduler.RefreshAsync(CancellationToken.None);
        Assert.Equal(70u, stack.Brightness("mon_a"));
    }

    [Fact]
    public async Task Idle_dimming_leaves_a_display_showing_an_input_not_chosen_for_it()
    {
        settings.Monitors.Add(new MonitorProfile { StableId = "mon_a", IdleDimmingEnabled = true, IdleDimmingInputCodes = [0x0F] });
        // The display reports input 0x11, which is not in its chosen list, so it is not dimmed.
        stack.Monitors.Values[("mon_a", "input")] = 0x11;
        using var scheduler = Create();

        idle = TimeSpan.FromMinutes(6);
        await scheduler.RefreshAsync(CancellationToken.None);

        Assert.Equal(70u, stack.Brightness("mon_a"));
    }

    [Fact]
    public async Task Stopping_gives_up_the_layers_without_writing_and_restoring_at_startup_writes_the_last_known_brightness()
    {
        settings.Monitors.Add(new MonitorProfile { StableId = "mon_a", IdleDimmingEnabled = true, LastKnownBrightness = 55 });
        settings.RestoreBrightnessAtStartup = true;
        using var scheduler = Create();
        idle = TimeSpan.FromMinutes(6);
        await scheduler.RefreshAsync(CancellationToken.None);

        // Stopping gives up the layers without writing, so mon_a keeps its dimmed value of 10.
        await scheduler.StopAsync();
        Assert.Equal(10u, stack.Brightness("mon_a"));
        // No claim is left on the display: a new layer finds the dimmed value as its baseline.
        var next = await stack.Activate(Guid.NewGuid(), StateLayerPriority.Application, 30);
        Assert.Equal(10u, Assert.Single(next.Keys).BaselineValue);
        await stack.Coordinator.DeactivateAsync(next.LayerId);

        // The restore writes the profile's LastKnownBrightness of 55, and the journal records it
        // as an Automation write.
        await scheduler.RestoreBrightnessAsync();
        Assert.Equal(55u, stack.Brightness("mon_a"));
        Assert.Equal(WriteOrigin.Automation, stack.Journal.Last(LayerStack.Key())!.Origin);
    }

    [Theory]
    [InlineData(true, false, 6, false, true)]
    [InlineData(false, false, 6, false, false)]
    [InlineData(true, true, 6, false, false)]
    [InlineData(true, false, 4, false, false)]
    [InlineData(true, false, 6, true, false)]
    public void The_user_is_idle_after_the_timeout_unless_dimming_is_off_paused_or_a_full_screen_window_is_up(
        bool enabled, bool paused, int minutes, bool fullScreen, bool expected)
    {
        var idleSettings = new AppSettings { IdleDimmingEnabled = enabled, IdleDimmingPaused = paused, IdleTimeoutMinutes = 5 };
        // Each row gives enabled, paused, idle minutes and full screen. Only the first row is
        // idle: any row that turns dimming off, pauses it, stays under five minutes or has a
        // full-screen window is not. The last argument is false in every row.
        Assert.Equal(expected, GlobalIdleBrightnessState.Evaluate(idleSettings, TimeSpan.FromMinutes(minutes), fullScreen, false));
    }
}
