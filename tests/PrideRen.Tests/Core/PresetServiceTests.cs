/*
 * Tests PresetService and PresetKeyResolver against a fake stack that logs every write as
 * "id:setting=value" and fails writes for listed ids. Presets are resolved against the detected
 * snapshots into ordered writes. Writes equal to a snapshot's current value are skipped, settings
 * that cannot be routed are reported as Unsupported, and transitions split a brightness change
 * into steps with injected delays. The overall status is Success, PartialSuccess or Failed,
 * following how the writes went.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public sealed class PresetServiceTests
{
    /// <summary>
    /// Reads throw, so these tests pass only if the service takes current brightness and input from
    /// the detected snapshots instead of reading the monitors.
    /// </summary>
    private sealed class FakeMonitors(params MonitorSnapshot[] snapshots) : IMonitorControlService, IMonitorDiscoveryService
    {
        public List<string> Writes { get; } = [];
        public HashSet<string> Failing { get; } = [];

        public Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<MonitorSnapshot>>(snapshots);

        private Task<MonitorOperationResult> Write(string monitorId, string what)
        {
            // The write is logged before the failure check, so a failing id still appears in
            // Writes.
            Writes.Add($"{monitorId}:{what}");
            return Task.FromResult(new MonitorOperationResult(
                monitorId, Failing.Contains(monitorId) ? MonitorOperationStatus.Failed : MonitorOperationStatus.Success, what));
        }

        public Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default)
            => Write(monitorId, $"brightness={value}");

        public Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default)
            => Write(monitorId, $"input={value:X2}");

        public Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default)
            => Write(monitorId, $"power={powerOn}");

        public Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Defaults give brightness 50, current input DP (0x0F), and both DP and HDMI (0x11) as inputs.
    /// The id also fills the friendly name and the route.
    /// </summary>
    internal static MonitorSnapshot Monitor(string id, uint? brightness = 50, byte? input = 0x0F, bool isPrimary = false) => new(
        new MonitorIdentity(id, "ACM", "1234", null, $@"\\?\DISPLAY#{id}", $@"\\.\DISPLAY{id}", id),
        new MonitorCapabilities(true, true, true, [new InputSource(0x0F, "DP"), new InputSource(0x11, "HDMI")], "(vcp(10 60))"),
        brightness, input, "route-" + id, 0, new DisplayBounds(0, 0, 1920, 1080), null, false,
        ConnectorTechnology.DisplayPort, isPrimary, null, null, null, MonitorBrightnessBackend.DdcCi, false, null, false);

    private static DisplaysTarget On(params string[] ids) => new() { DisplayIds = ids };

    /// <summary>
    /// The injected delay records each wait and returns at once, so transitions run without real
    /// time passing while their total can still be checked.
    /// </summary>
    private static (PresetService Service, FakeMonitors Monitors, List<TimeSpan> Delays) Create(params MonitorSnapshot[] snapshots)
    {
        var monitors = new FakeMonitors(snapshots);
        var delays = new List<TimeSpan>();
        var service = new PresetService(monitors, monitors, delayAsync: (delay, _) =>
        {
            delays.Add(delay);
            return Task.CompletedTask;
        });
        return (service, monitors, delays);
    }

    [Fact]
    public async Task Applying_a_preset_writes_in_apply_order_reports_a_failed_write_and_counts_a_skip_as_success()
    {
        // C already sits at 70, so its brightness write will be skipped; B is set to fail.
        var (service, monitors, _) = Create(Monitor("A"), Monitor("B"), Monitor("C", brightness: 70));
        monitors.Failing.Add("B");
        var preset = new Preset
        {
            Assignments =
            {
                new MonitorPowerAssignment { Target = On("C"), PowerOn = false },
                new BrightnessAssignment { Target = On("A", "B"), Percentage = 30 },
                new InputAssignment { Target = On("A"), Input = 0x11 },
                new BrightnessAssignment { Target = On("C"), Percentage = 70 },
                new MonitorPowerAssignment { Target = On("A"), PowerOn = true },
            }
        };

        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        // Regardless of preset order, A's power-on comes first, then its input and brightness. B's
        // brightness follows in target order, and C's power-off is last. C's skipped brightness
        // never appears.
        Assert.Equal(["A:power=True", "A:input=11", "A:brightness=30", "B:brightness=30", "C:power=False"], monitors.Writes);
        // One failed write among successes gives PartialSuccess, and the skipped write counts as a
        // success.
        Assert.Equal(PresetApplicationStatus.PartialSuccess, result.Status);
        Assert.Equal(MonitorOperationStatus.Failed, Assert.Single(result.Results, r => r.MonitorId == "B").Status);
        Assert.Contains(result.Results, r => r.MonitorId == "C" && r.Status == MonitorOperationStatus.Skipped);
        Assert.Equal((byte)0x11, Assert.Single(result.InputResults).Input);
    }

    [Fact]
    public async Task A_preset_whose_writes_are_all_current_succeeds_without_writing()
    {
        var (service, monitors, _) = Create(Monitor("A", brightness: 40, input: 0x11));
        var preset = new Preset
        {
            Assignments =
            {
                new BrightnessAssignment { Target = new AllConnectedTarget(), Percentage = 40 },
                new InputAssignment { Target = On("A"), Input = 0x11 },
            }
        };

        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        // Brightness 40 on all connected monitors and input 0x11 both equal A's snapshot, so
        // nothing is written. Every result is Skipped, which still yields Success.
        Assert.Empty(monitors.Writes);
        Assert.Equal(PresetApplicationStatus.Success, result.Status);
        Assert.All(result.Results, r => Assert.Equal(MonitorOperationStatus.Skipped, r.Status));
    }

    [Fact]
    public async Task Settings_that_cannot_be_routed_are_reported_and_never_written()
    {
        // A is already the primary display.
        var (service, monitors, _) = Create(Monitor("A", isPrimary: true), Monitor("B"));
        var preset = new Preset
        {
            Assignments =
            {
                new PrimaryDisplayAssignment { Target = On("A") },
                new PrimaryDisplayAssignment { Target = On("B") },
                new VcpDiscreteAssignment { Target = On("A", "B"), Code = 0xD6 },
                new BrightnessAssignment { Target = new GroupTarget { GroupId = "old" }, Percentage = 10 },
            }
        };

        // None of these assignments leads to a write: a second primary display, a VCP discrete
        // code on both monitors, and a brightness aimed at a group.
        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        Assert.Empty(monitors.Writes);
        Assert.Equal(PresetApplicationStatus.Failed, result.Status);
        Assert.Equal(4, result.Results.Count);
        Assert.All(result.Results, r => Assert.Equal(MonitorOperationStatus.Unsupported, r.Status));
        // Four Unsupported results come back, and exactly one is filed under the empty-primary id
        // instead of a monitor id.
        Assert.Single(result.Results, r => r.MonitorId == PresetKeyResolver.EmptyPrimaryDisplayMonitorId);
    }

    [Fact]
    public void Apply_order_puts_power_on_and_enabling_first_and_power_off_and_disabling_last()
    {
        var preset = new Preset
        {
            Assignments =
            {
                new WindowsTopologyAssignment { Target = On("A"), Enabled = false },
                new MonitorPowerAssignment { Target = On("A"), PowerOn = false },
                new BrightnessAssignment { Target = On("A"), Percentage = 1 },
                new MonitorPowerAssignment { Target = On("A"), PowerOn = true },
                new InputAssignment { Target = On("A"), Input = 1 },
            }
        };

        // Resolve is called directly, without the service, to inspect the ordered writes.
        var writes = new PresetKeyResolver().Resolve(preset, [Monitor("A")]).ResolvedWrites;

        // Power-on moves to the front and power-off to the back regardless of preset order. The
        // topology assignment adds no entry to ResolvedWrites here.
        Assert.Equal(
            [SettingKind.Power, SettingKind.Input, SettingKind.Brightness, SettingKind.Power],
            writes.Select(write => write.Key.Kind));
        Assert.Equal([true, false], writes.Where(write => write.Key.Kind == SettingKind.Power).Select(write => write.DesiredValue));
    }

    [Fact]
    public async Task A_transition_steps_to_the_target_and_the_next_channel_starts_where_the_first_ended()
    {
        var (service, monitors, delays) = Create(Monitor("A", brightness: 50));
        var preset = new Preset
        {
            Assignments =
            {
                new BrightnessAssignment { Target = On("A"), Percentage = 30, Transition = PresetTransition.Seconds2 },
                new BrightnessAssignment { Target = On("A"), Percentage = 40, Transition = PresetTransition.Seconds2 },
            }
        };

        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        // Going from 50 to 30 over 2 seconds writes 48 down to 30 in ten steps of 2. The second
        // channel then starts from 30, not the snapshot's 50, and climbs from 31 to 40 in ten
        // steps of 1.
        Assert.Equal(
            [.. Enumerable.Range(0, 10).Select(i => $"A:brightness={48 - 2 * i}"), .. Enumerable.Range(31, 10).Select(v => $"A:brightness={v}")],
            monitors.Writes);
        Assert.Equal(PresetApplicationStatus.Success, result.Status);
        // Two 2-second transitions add up to 4 seconds of delay, checked to three decimal places.
        Assert.Equal(4d, delays.Sum(delay => delay.TotalSeconds), 3);
    }

    [Fact]
    public async Task A_failed_transition_step_ends_its_channel_and_the_next_one_writes_its_target_at_once()
    {
        var (service, monitors, _) = Create(Monitor("A", brightness: 50));
        monitors.Failing.Add("A");
        var preset = new Preset
        {
            Assignments =
            {
                new BrightnessAssignment { Target = On("A"), Percentage = 30, Transition = PresetTransition.Seconds5 },
                new BrightnessAssignment { Target = On("A"), Percentage = 40, Transition = PresetTransition.Seconds5 },
            }
        };

        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        // The first step, 48, fails and ends that transition. The next brightness assignment then
        // writes 40 directly, with no steps.
        Assert.Equal(["A:brightness=48", "A:brightness=40"], monitors.Writes);
        Assert.Equal(PresetApplicationStatus.Failed, result.Status);
        // There is one result per assignment, both failed writes on A, so the preset status is
        // Failed.
        Assert.Equal(2, result.Results.Count);
    }

    /// <summary>
    /// Equal values give no steps, and a gap of 3 steps by 1. A drop of 30 is cut into ten steps of
    /// 3. Going from 90 to 120 steps by 3 to 93, 96 and 99, omits steps above 100, and still ends
    /// on the target 120.
    /// </summary>
    [Theory]
    [InlineData(50u, 50u, new uint[0])]
    [InlineData(0u, 3u, new uint[] { 1, 2, 3 })]
    [InlineData(30u, 0u, new uint[] { 27, 24, 21, 18, 15, 12, 9, 6, 3, 0 })]
    [InlineData(90u, 120u, new uint[] { 93, 96, 99, 120 })]
    public void Transition_steps_are_capped_rounded_clamped_and_end_on_the_target(uint from, uint to, uint[] expected)
        => Assert.Equal(expected, PresetService.BuildTransitionSteps(from, to));
}
