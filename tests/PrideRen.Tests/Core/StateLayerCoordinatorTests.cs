/*
 * Tests StateLayerCoordinator, which activates a preset as a layer of a given priority and
 * captures each key's baseline before writing. A layer writes only the keys on which it ranks
 * highest, and on deactivation it restores the baseline or hands the key to the next layer down.
 * LayerStack supplies the wiring: values live in FakeMonitors, and the coordinator consults the
 * journal to tell its own writes apart from user and automation writes. Tests drive the stack by
 * activating layers, making FakeMonitors fail, writing directly under a pushed origin, or passing
 * fewer snapshots so a display counts as disconnected. They then read values straight from
 * FakeMonitors.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

/// <summary>
/// The layer stack as the program joins it: StateLayerIo reads the monitors and writes through an
/// executor that, like the view model, pushes the write's origin and goes through the recording
/// monitor service, so the journal sees every successful write.
/// </summary>
internal sealed class LayerStack : IStateLayerWriteExecutor, IHdrService, IGpuColorProvider
{
    /// <summary>
    /// Holds the values read and written, keyed by display id and setting name, plus a list of
    /// calls. Tests set its Status to Failed to make writes report failure.
    /// </summary>
    public FakeMonitors Monitors { get; } = new();
    public InMemoryWriteJournal Journal { get; } = new();
    /// <summary>
    /// Both displays are present here. Tests pass only the first one to treat mon_b as
    /// disconnected.
    /// </summary>
    public List<MonitorSnapshot> Snapshots { get; } = [PrideRen.Tests.Core.Snapshots.Monitor("mon_a"), PrideRen.Tests.Core.Snapshots.Monitor("mon_b")];
    public IMonitorControlService Control { get; }
    public StateLayerCoordinator Coordinator { get; }

    public LayerStack()
    {
        // Wrapping the fake at this point means direct test writes through Control are journaled
        // the same way as layer writes.
        Control = new RecordingMonitorControlService(Monitors, Journal);
        // The stack fills the other three roles of StateLayerIo itself, so the coordinator's
        // writes come back through ExecuteAsync.
        Coordinator = new StateLayerCoordinator(new StateLayerIo(Control, this, this, this), Journal, null);
        // The starting values 70 and 80 are the baselines that restores are checked against.
        Monitors.Values[("mon_a", "brightness")] = 70;
        Monitors.Values[("mon_b", "brightness")] = 80;
    }

    /// <summary>
    /// Reads the fake directly, bypassing the coordinator and the journal.
    /// </summary>
    public uint Brightness(string id = "mon_a") => Monitors.Values[(id, "brightness")];

    public static WriteKey Key(string id = "mon_a") => new(id, SettingKind.Brightness);

    /// <summary>
    /// A preset with a single brightness assignment. With no ids it targets mon_a.
    /// </summary>
    public static Preset Preset(uint brightness, params string[] ids) => new()
    {
        Name = $"{brightness}",
        Assignments = [new BrightnessAssignment { Target = new DisplaysTarget { DisplayIds = ids.Length == 0 ? ["mon_a"] : ids }, Percentage = brightness }],
    };

    public Task<StateLayerActivationResult> Activate(Guid id, StateLayerPriority priority, uint brightness, StateLayerTopologyRetention retention = StateLayerTopologyRetention.None, params string[] ids)
        => Coordinator.ActivateAsync(id, priority, retention, Preset(brightness, ids), Snapshots);

    /// <summary>
    /// The using scope keeps the origin pushed until the awaited write has returned. Brightness and
    /// VCP values must be boxed uints and input a boxed byte, or the unboxing cast throws
    /// InvalidCastException. Any other kind throws NotSupportedException.
    /// </summary>
    public async Task<MonitorOperationResult> ExecuteAsync(WriteKey key, object? value, PresetTransition transition, WriteOrigin origin, StateLayerWriteContext? context = null, CancellationToken cancellationToken = default)
    {
        using var _ = WriteOriginContext.Push(origin);
        return key.Kind switch
        {
            SettingKind.Brightness => await Control.SetBrightnessAsync(key.DisplayId, (uint)value!, cancellationToken),
            SettingKind.Input => await Control.SetInputAsync(key.DisplayId, (byte)value!, cancellationToken),
            SettingKind.Vcp => await Control.SetFeatureAsync(key.DisplayId, key.VcpCode!.Value, (uint)value!, cancellationToken),
            _ => throw new NotSupportedException(key.Kind.ToString()),
        };
    }

    Task<HdrState> IHdrService.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken) => throw new NotSupportedException();
    Task<MonitorOperationResult> IHdrService.SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken) => throw new NotSupportedException();
    Task<GpuColorCapability> IGpuColorProvider.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken) => throw new NotSupportedException();
    Task<MonitorOperationResult> IGpuColorProvider.SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken) => throw new NotSupportedException();
}

public class StateLayerCoordinatorTests
{
    /// <summary>
    /// A fresh stack for each test, since xUnit creates a new instance of the class for each test.
    /// </summary>
    private readonly LayerStack stack = new();
    private StateLayerCoordinator Coordinator => stack.Coordinator;

    [Fact]
    public async Task A_layer_writes_over_the_captured_baseline_and_deactivation_restores_it()
    {
        var id = Guid.NewGuid();
        var activation = await stack.Activate(id, StateLayerPriority.Application, 30);

        var key = Assert.Single(activation.Keys);
        Assert.True(activation.IsActive);
        // The baseline 70 is read before the layer writes 30, and the key is held by this layer.
        Assert.Equal((StateLayerBaselineStatus.Captured, (object)70u, StateLayerApplyStatus.Applied, true), (key.BaselineStatus, key.BaselineValue!, key.ApplyStatus, key.IsControlled));
        Assert.Equal(30u, stack.Brightness());
        // The Layer origin in the journal comes from ExecuteAsync pushing the origin it was given.
        Assert.Equal(WriteOrigin.Layer, stack.Journal.Last(LayerStack.Key())!.Origin);
        Assert.True(Assert.Single(Coordinator.GetLayer(id)!.Keys).IsEffective);

        var deactivation = await Coordinator.DeactivateAsync(id);

        // Restoring writes the captured 70 back, and afterwards the layer is gone.
        Assert.Equal(StateLayerRestoreStatus.Restored, Assert.Single(deactivation.Keys).Status);
        Assert.Equal(70u, stack.Brightness());
        Assert.Null(Coordinator.GetLayer(id));
    }

    [Fact]
    public async Task The_higher_priority_layer_controls_a_key_and_hands_it_down_when_it_ends()
    {
        var schedule = Guid.NewGuid();
        var global = Guid.NewGuid();
        // The higher layer goes first, so the display moves from 70 to 25 before the lower layer
        // is activated.
        await stack.Activate(global, StateLayerPriority.GlobalSchedule, 25);
        var lower = await stack.Activate(schedule, StateLayerPriority.SystemBaseline, 45);

        // The lower layer holds the key without writing; the baseline stays the display's own.
        var held = Assert.Single(lower.Keys);
        Assert.Equal((StateLayerApplyStatus.NotApplied, true, (object)70u), (held.ApplyStatus, held.IsControlled, held.BaselineValue!));
        Assert.Equal(25u, stack.Brightness());
        Assert.False(Assert.Single(Coordinator.GetLayer(schedule)!.Keys).IsEffective);

        // Trace: 70, then 25 from the higher layer. Ending the higher layer writes 45, the lower
        // layer's value, and reports 45 as the key's baseline value. Ending the lower layer then
        // writes 70.
        var handOver = await Coordinator.DeactivateAsync(global);
        Assert.Equal((StateLayerRestoreStatus.Restored, (object)45u), (Assert.Single(handOver.Keys).Status, Assert.Single(handOver.Keys).BaselineValue!));
        Assert.Equal(45u, stack.Brightness());
        Assert.True(Assert.Single(Coordinator.GetLayer(schedule)!.Keys).IsEffective);

        await Coordinator.DeactivateAsync(schedule);
        Assert.Equal(70u, stack.Brightness());
    }

    [Fact]
    public async Task A_value_written_by_the_user_stands_through_the_end_of_every_layer_on_the_key()
    {
        var lower = Guid.NewGuid();
        var upper = Guid.NewGuid();
        await stack.Activate(lower, StateLayerPriority.SystemBaseline, 45);
        await stack.Activate(upper, StateLayerPriority.Idle, 10);
        // A user write made straight through Control, with no coordinator call. It is known only
        // through the journal, and both layers end without writing.
        using (WriteOriginContext.Push(WriteOrigin.User))
        {
            await stack.Control.SetBrightnessAsync("mon_a", 60);
        }

        Assert.Equal(StateLayerRestoreStatus.Skipped, Assert.Single((await Coordinator.DeactivateAsync(upper)).Keys).Status);
        Assert.Equal(StateLayerRestoreStatus.Skipped, Assert.Single((await Coordinator.DeactivateAsync(lower)).Keys).Status);
        Assert.Equal(60u, stack.Brightness());
    }

    [Fact]
    public async Task A_newer_chill_layer_takes_over_from_the_older_one_and_the_older_one_ends_without_a_write()
    {
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        // The ChillPrimary layer, activated second, writes 20 over the first layer's 40.
        await stack.Activate(first, StateLayerPriority.ChillSecondary, 40);
        await stack.Activate(second, StateLayerPriority.ChillPrimary, 20);
        Assert.Equal(20u, stack.Brightness());

        // Ending the displaced layer writes nothing and leaves 20. Only ending the second layer
        // restores 70.
        var ended = await Coordinator.DeactivateRetainingFailedRestoresAsync(first, stack.Snapshots);

        Assert.Equal(StateLayerRestoreStatus.Skipped, Assert.Single(ended.Keys).Status);
        Assert.Equal(20u, stack.Brightness());
        await Coordinator.DeactivateAsync(second);
        Assert.Equal(70u, stack.Brightness());
    }

    [Fact]
    public async Task A_failed_restore_is_retained_as_pending_until_a_retry_restores_it()
    {
        var id = Guid.NewGuid();
        // After the layer writes 10, every write fails, so the restore to 70 below cannot succeed.
        await stack.Activate(id, StateLayerPriority.Idle, 10, StateLayerTopologyRetention.Retain);
        stack.Monitors.Status = MonitorOperationStatus.Failed;

        var failed = await Coordinator.DeactivateRetainingFailedRestoresAsync(id, stack.Snapshots);

        Assert.Equal(StateLayerRestoreStatus.Failed, Assert.Single(failed.Keys).Status);
        Assert.Equal([LayerStack.Key()], failed.PendingKeys);
        // The failed key stays pending on the layer but no longer controls the display.
        Assert.False(Assert.Single(Coordinator.GetLayer(id)!.Keys).IsControlled);

        stack.Monitors.Status = MonitorOperationStatus.Success;
        // Calling the same method again retries the pending key; this time it writes 70 and
        // removes the layer.
        var retried = await Coordinator.DeactivateRetainingFailedRestoresAsync(id, stack.Snapshots);

        Assert.Equal(StateLayerRestoreStatus.Restored, Assert.Single(retried.Keys).Status);
        Assert.Empty(retried.PendingKeys);
        Assert.Equal(70u, stack.Brightness());
        Assert.Null(Coordinator.GetLayer(id));
    }

    [Fact]
    public async Task A_plain_deactivation_drops_a_failed_restore_and_a_missing_display_waits_only_when_retaining()
    {
        var plain = Guid.NewGuid();
        await stack.Activate(plain, StateLayerPriority.Application, 30);
        stack.Monitors.Status = MonitorOperationStatus.Failed;
        // DeactivateAsync reports the failed restore but keeps nothing pending, and it removes the
        // layer regardless.
        var dropped = await Coordinator.DeactivateAsync(plain);
        Assert.Equal(StateLayerRestoreStatus.Failed, Assert.Single(dropped.Keys).Status);
        Assert.Empty(dropped.PendingKeys);
        Assert.Null(Coordinator.GetLayer(plain));

        stack.Monitors.Status = MonitorOperationStatus.Success;
        var retained = Guid.NewGuid();
        // Retention is None here, and the layer holds mon_b only.
        await stack.Activate(retained, StateLayerPriority.Idle, 10, ids: "mon_b");
        // With mon_b missing from the snapshots, its key waits as pending and no write is made, so
        // 10 remains.
        var waiting = await Coordinator.DeactivateRetainingFailedRestoresAsync(retained, [stack.Snapshots[0]]);
        Assert.Equal([LayerStack.Key("mon_b")], waiting.PendingKeys);
        Assert.Equal(10u, stack.Brightness("mon_b"));
    }

    [Fact]
    public async Task Topology_reconciliation_drops_keys_of_a_missing_display_unless_the_layer_retains_them()
    {
        var plain = Guid.NewGuid();
        var retaining = Guid.NewGuid();
        var gone = Guid.NewGuid();
        // plain holds both displays, retaining holds mon_b with Retain, and gone holds only mon_b.
        await stack.Activate(plain, StateLayerPriority.Application, 30, StateLayerTopologyRetention.None, "mon_a", "mon_b");
        await stack.Activate(retaining, StateLayerPriority.Idle, 10, StateLayerTopologyRetention.Retain, "mon_b");
        await stack.Activate(gone, StateLayerPriority.GlobalSchedule, 20, StateLayerTopologyRetention.None, "mon_b");

        // Only mon_a is present. mon_b's key is listed once as dropped, for the two layers without
        // retention, and once as retained. gone loses its only key and is removed, while plain
        // keeps mon_a.
        var result = await Coordinator.ReconcileTopologyAsync([stack.Snapshots[0]]);

        Assert.Equal([LayerStack.Key("mon_b")], result.DroppedKeys);
        Assert.Equal([LayerStack.Key("mon_a")], result.RemainingKeys);
        Assert.Equal([LayerStack.Key("mon_b")], result.RetainedKeys);
        Assert.Equal([LayerStack.Key("mon_a")], Coordinator.GetLayer(plain)!.Keys.Select(key => key.Key));
        Assert.NotNull(Coordinator.GetLayer(retaining));
        Assert.Null(Coordinator.GetLayer(gone));
    }

    [Fact]
    public async Task A_preset_applied_over_a_layer_is_weighed_by_its_origin()
    {
        var id = Guid.NewGuid();
        await stack.Activate(id, StateLayerPriority.Application, 30);

        // An automation's value becomes the baseline and the layer writes its own value again.
        var automation = await ApplyPreset(55, WriteOrigin.Automation);
        Assert.Equal(StateLayerObservationKeyStatus.Reasserted, Assert.Single(automation.Keys).Status);
        Assert.Equal(30u, stack.Brightness());

        // The layers' own applies are ignored; a key no layer holds is not owned.
        Assert.True((await ApplyPreset(40, WriteOrigin.Layer)).WasIgnored);
        Assert.Equal(StateLayerObservationKeyStatus.NotOwned, Assert.Single((await ApplyPreset(40, WriteOrigin.User, "mon_b")).Keys).Status);

        // A user's value overrides the layer, which then ends without writing over it.
        Assert.Equal(StateLayerObservationKeyStatus.UserOverride, Assert.Single((await ApplyPreset(65, WriteOrigin.User)).Keys).Status);
        // After the override, the layer's value is no longer the one on the display.
        Assert.False(Assert.Single(Coordinator.GetLayer(id)!.Keys).IsEffective);
        Assert.Equal(StateLayerRestoreStatus.Skipped, Assert.Single((await Coordinator.DeactivateAsync(id)).Keys).Status);
        Assert.Equal(65u, stack.Brightness());
    }

    [Fact]
    public async Task An_automation_value_adopted_as_baseline_is_what_the_layer_restores()
    {
        var id = Guid.NewGuid();
        await stack.Activate(id, StateLayerPriority.Application, 30);
        // The 55 written under Automation replaces the captured 70 as the baseline, so ending the
        // layer writes 55.
        await ApplyPreset(55, WriteOrigin.Automation);

        await Coordinator.DeactivateAsync(id);

        Assert.Equal(55u, stack.Brightness());
    }

    [Fact]
    public async Task A_preset_write_missing_from_the_journal_or_overwritten_since_is_not_attributed_to_it()
    {
        await stack.Activate(Guid.NewGuid(), StateLayerPriority.Application, 30);
        var key = LayerStack.Key();
        // Journal entries taken before and after a write show whether a preset's write happened,
        // and whether anything has written the key since.
        var before = stack.Journal.Last(key);

        // The same entry before and after means the journal shows no write from the preset, so the
        // key is Unattributed.
        var unwritten = new PresetAppliedKeySnapshot(key, 55u, before, before);
        stack.Journal.Record(key, 55u, WriteOrigin.Automation);
        var after = stack.Journal.Last(key);
        // A user write recorded after the preset's entry means the key no longer holds the
        // preset's value, so its status is ForeignState.
        stack.Journal.Record(key, 60u, WriteOrigin.User);
        var overwritten = new PresetAppliedKeySnapshot(key, 55u, before, after);

        // Keys are reported in the order given in the notification.
        var result = await Coordinator.HandlePresetAppliedAsync(new PresetAppliedNotification(Guid.NewGuid(), WriteOrigin.Automation, [unwritten, overwritten]));

        Assert.Equal([StateLayerObservationKeyStatus.Unattributed, StateLayerObservationKeyStatus.ForeignState], result.Keys.Select(item => item.Status));
    }

    [Fact]
    public async Task A_key_whose_baseline_cannot_be_read_is_never_written_and_leaves_no_layer()
    {
        // Without a stored value, the baseline read fails.
        stack.Monitors.Values.Remove(("mon_a", "brightness"));
        var id = Guid.NewGuid();

        var activation = await stack.Activate(id, StateLayerPriority.Application, 30);

        var key = Assert.Single(activation.Keys);
        Assert.Equal((StateLayerBaselineStatus.Unavailable, StateLayerApplyStatus.NotApplied, false), (key.BaselineStatus, key.ApplyStatus, key.IsControlled));
        Assert.False(activation.IsActive);
        Assert.Null(Coordinator.GetLayer(id));
        Assert.DoesNotContain(stack.Monitors.Calls, call => call.StartsWith("set"));
        // Deactivating an id that never became a layer returns no keys rather than throwing.
        Assert.Empty((await Coordinator.DeactivateAsync(id)).Keys);
    }

    [Fact]
    public async Task A_failed_write_releases_the_key_and_a_known_layer_id_cannot_be_activated_twice()
    {
        var id = Guid.NewGuid();
        stack.Monitors.Status = MonitorOperationStatus.Failed;
        var failed = await stack.Activate(id, StateLayerPriority.Application, 30);
        // The failed write leaves the key uncontrolled and no layer registered, which is why the
        // same id can be activated again below.
        Assert.Equal((StateLayerApplyStatus.Failed, false), (Assert.Single(failed.Keys).ApplyStatus, Assert.Single(failed.Keys).IsControlled));
        Assert.Null(Coordinator.GetLayer(id));

        stack.Monitors.Status = MonitorOperationStatus.Success;
        await stack.Activate(id, StateLayerPriority.Application, 30);
        // Once the id belongs to an active layer, a second activation with it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => stack.Activate(id, StateLayerPriority.Application, 20));
    }

    [Fact]
    public async Task Settings_a_layer_cannot_restore_are_written_once_or_left_to_preset_applies()
    {
        // The expected eligibility, in this order: input applies once, a continuous VCP on code
        // 0x10 is classed as a brightness alias, and scale is outside layers.
        var preset = new Preset
        {
            Assignments =
            [
                new InputAssignment { Target = new DisplaysTarget { DisplayIds = ["mon_a"] }, Input = 0x11 },
                new VcpContinuousAssignment { Target = new DisplaysTarget { DisplayIds = ["mon_a"] }, Code = 0x10, Percentage = 5 },
                new ScaleAssignment { Target = new DisplaysTarget { DisplayIds = ["mon_a"] }, Percentage = 150 },
            ],
        };

        var activation = await Coordinator.ActivateAsync(Guid.NewGuid(), StateLayerPriority.Application, preset, stack.Snapshots);

        Assert.Equal(
            [StateLayerEligibility.ApplyOnce, StateLayerEligibility.VcpBrightnessAlias, StateLayerEligibility.NonLayerEligible],
            activation.Keys.Select(key => key.Eligibility));
        // Only the input is written, with 0x11 appearing as 17. The layer holds no key it could
        // restore, so it is not active.
        Assert.Equal(["set input mon_a 17"], stack.Monitors.Calls.Where(call => call.StartsWith("set")));
        Assert.False(activation.IsActive);
    }

    [Fact]
    public async Task Where_a_preset_sets_a_key_twice_the_later_assignment_is_the_layer_value()
    {
        // An all-connected 50 followed by 30 for mon_a: mon_a takes 30 and mon_b takes 50, one key
        // each.
        var preset = new Preset
        {
            Assignments =
            [
                new BrightnessAssignment { Target = new AllConnectedTarget(), Percentage = 50 },
                new BrightnessAssignment { Target = new DisplaysTarget { DisplayIds = ["mon_a"] }, Percentage = 30 },
            ],
        };

        var activation = await Coordinator.ActivateAsync(Guid.NewGuid(), StateLayerPriority.Application, preset, stack.Snapshots);

        Assert.Equal(2, activation.Keys.Count);
        Assert.Equal((30u, 50u), (stack.Brightness("mon_a"), stack.Brightness("mon_b")));
    }

    [Fact]
    public async Task Abandoning_a_layer_writes_nothing_and_the_layer_below_is_left_not_applied()
    {
        var lower = Guid.NewGuid();
        var upper = Guid.NewGuid();
        await stack.Activate(lower, StateLayerPriority.SystemBaseline, 45);
        await stack.Activate(upper, StateLayerPriority.Idle, 10);

        // Abandoning removes the layer without any restore write. So 10 stays on the display, and
        // the lower layer does not write its 45.
        var abandoned = await Coordinator.AbandonAsync(upper);

        Assert.Equal(upper, abandoned!.LayerId);
        Assert.Null(Coordinator.GetLayer(upper));
        Assert.Equal(10u, stack.Brightness());
        Assert.Equal(StateLayerApplyStatus.NotApplied, Assert.Single(Coordinator.GetLayer(lower)!.Keys).ApplyStatus);
        // An id that is no longer known gives null instead of throwing.
        Assert.Null(await Coordinator.AbandonAsync(upper));
    }

    /// <summary>
    /// Captures the journal entry first, then writes under the given origin through the recording
    /// service. It then reports the preset apply with both entries, which is how the coordinator
    /// learns that a preset touched the key.
    /// </summary>
    private async Task<StateLayerObservationResult> ApplyPreset(uint brightness, WriteOrigin origin, string id = "mon_a")
    {
        var key = LayerStack.Key(id);
        var before = stack.Journal.Last(key);
        using (WriteOriginContext.Push(origin))
        {
            await stack.Control.SetBrightnessAsync(id, brightness);
        }

        return await Coordinator.HandlePresetAppliedAsync(new PresetAppliedNotification(
            Guid.NewGuid(), origin, [new PresetAppliedKeySnapshot(key, brightness, before, stack.Journal.Last(key))]));
    }
}
