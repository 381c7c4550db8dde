/*
 * Tests StateLayerIo on its own. ReadAsync routes each SettingKind to the monitor service or to
 * the HDR and GPU color probes, and it answers Unavailable with no value when a read cannot be
 * made. WriteAsync hands every argument to the write executor. FakeProbes fills the three probe
 * and executor roles with fixed answers and a record of executed writes.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class StateLayerIoTests
{
    private sealed class FakeProbes : IHdrService, IGpuColorProvider, IStateLayerWriteExecutor
    {
        /// <summary>
        /// The tests turn the first flag off to make the HDR read unavailable.
        /// </summary>
        public HdrState Hdr { get; set; } = new(true, true, false);
        /// <summary>
        /// 75 is the value a saturation read returns. The tests set it to null to make that read
        /// unavailable.
        /// </summary>
        public GpuColorCapability Color { get; set; } = new(true, "fake", 75, 0, 100);
        public List<object?[]> Executed { get; } = [];

        /// <summary>
        /// This ProbeAsync serves IHdrService implicitly. The color probe has the same parameters,
        /// so it is implemented explicitly.
        /// </summary>
        public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) => Task.FromResult(Hdr);
        Task<GpuColorCapability> IGpuColorProvider.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken) => Task.FromResult(Color);
        public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        /// <summary>
        /// Records the arguments in call order and reports success with the message written, which
        /// the write test checks.
        /// </summary>
        public Task<MonitorOperationResult> ExecuteAsync(WriteKey key, object? value, PresetTransition transition, WriteOrigin origin, StateLayerWriteContext? context = null, CancellationToken cancellationToken = default)
        {
            Executed.Add([key, value, transition, origin, context]);
            return Task.FromResult(new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Success, "written"));
        }
    }

    private readonly FakeMonitors monitors = new();
    private readonly FakeProbes probes = new();
    private readonly StateLayerIo io;
    private readonly MonitorSnapshot monitor = Snapshots.Monitor("mon_a");

    public StateLayerIoTests()
    {
        // The same FakeProbes object is passed for the three non-monitor roles.
        io = new StateLayerIo(monitors, probes, probes, probes);
        monitors.Values[("mon_a", "brightness")] = 35;
        monitors.Values[("mon_a", "input")] = 0x11;
        // vcp12 is the fake's key for code 0x12, and only mon_a has values.
        monitors.Values[("mon_a", "vcp12")] = 60;
    }

    private async Task<(MonitorOperationStatus Status, object? Value)> Read(SettingKind kind, byte? code = null, string displayId = "mon_a")
    {
        // The snapshot is always mon_a, even when the key names another display.
        var read = await io.ReadAsync(new WriteKey(displayId, kind, code), monitor);
        return (read.Result.Status, read.Value);
    }

    [Fact]
    public async Task ReadAsync_reads_each_kind_from_its_own_service()
    {
        // Each kind comes back in its own type: uint for brightness, VCP and saturation, byte for
        // input, and bool for HDR.
        Assert.Equal((MonitorOperationStatus.Success, 35u), await Read(SettingKind.Brightness));
        Assert.Equal((MonitorOperationStatus.Success, (byte)0x11), await Read(SettingKind.Input));
        Assert.Equal((MonitorOperationStatus.Success, 60u), await Read(SettingKind.Vcp, 0x12));
        Assert.Equal((MonitorOperationStatus.Success, true), await Read(SettingKind.Hdr));
        Assert.Equal((MonitorOperationStatus.Success, 75u), await Read(SettingKind.Saturation));
    }

    [Fact]
    public async Task ReadAsync_fails_closed_for_other_displays_unsupported_probes_unread_values_and_unrouted_kinds()
    {
        var unavailable = (MonitorOperationStatus.Unavailable, (object?)null);
        // A key for mon_b against the mon_a snapshot is refused without reaching the monitor
        // service, as the last assertion checks.
        Assert.Equal(unavailable, await Read(SettingKind.Brightness, displayId: "mon_b"));
        // Code 0x10 has no value in the fake, and SoftwareGamma and Scale have no read route.
        Assert.Equal(unavailable, await Read(SettingKind.Vcp, 0x10));
        Assert.Equal(unavailable, await Read(SettingKind.SoftwareGamma));
        Assert.Equal(unavailable, await Read(SettingKind.Scale));
        probes.Hdr = new HdrState(false, true, false);
        probes.Color = new GpuColorCapability(true, "fake", null, 0, 100);
        Assert.Equal(unavailable, await Read(SettingKind.Hdr));
        Assert.Equal(unavailable, await Read(SettingKind.Saturation));
        Assert.DoesNotContain(monitors.Calls, call => call.EndsWith("mon_b"));
    }

    [Fact]
    public async Task WriteAsync_hands_every_argument_to_the_write_executor()
    {
        var key = new WriteKey("mon_a", SettingKind.Brightness);
        var context = new StateLayerWriteContext(new ScreenResolution(1920, 1080), true);

        var result = await io.WriteAsync(key, 50u, PresetTransition.Seconds2, WriteOrigin.Layer, context);

        Assert.Equal("written", result.Message);
        Assert.Equal([key, 50u, PresetTransition.Seconds2, WriteOrigin.Layer, context], Assert.Single(probes.Executed));
        // The write bypasses the monitor service entirely.
        Assert.Empty(monitors.Calls);
    }
}
