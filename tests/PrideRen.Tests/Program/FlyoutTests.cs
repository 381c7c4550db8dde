/*
 * Runs MainViewModel's monitor refresh against FakeMonitors and a display fake, removing monitors
 * between calls to watch the list shrink and then empty. It then tests two static helpers: the
 * brightness step list and the summing of preset results. BuildBrightnessSteps takes at most ten
 * steps and ends on the target. For example, 33 to 50 spreads 17 over ten steps of 1.7, rounded to
 * 35, 36, 38, 40, 42 and on to 50. By contrast, 20 to 23 takes three steps of one, and equal
 * values give an empty list.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Tests.App;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.Program;

/// <summary>The flyout's jobs through MainViewModel, with the monitors faked.</summary>
public class FlyoutTests
{
    /// <summary>
    /// Only the primary-display write succeeds; scale, saturation and HDR writes are refused as
    /// unsupported, and both probes report nothing available.
    /// </summary>
    private sealed class FakeDisplay : IPrimaryDisplayService, IDisplayScaleService, IGpuColorProvider, IHdrService
    {
        public Task<MonitorOperationResult> SetPrimaryAsync(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken = default) =>
            Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Success, "primary"));

        public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) =>
            Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unsupported, "scale"));

        public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) =>
            Task.FromResult(new GpuColorCapability(false, null, null, null, null, null));

        public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) =>
            Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unsupported, "saturation"));

        Task<HdrState> IHdrService.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken) =>
            Task.FromResult(new HdrState(false, false, false));

        public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default) =>
            Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unsupported, "hdr"));
    }

    [Fact]
    public async Task Refresh_lists_the_detected_monitors_with_a_profile_each_and_drops_one_gone()
    {
        var monitors = new FakeMonitors();
        monitors.Detected.Add(Snapshots.Monitor("A"));
        // The second monitor has its own display path and physical index, which set it apart from
        // the first.
        monitors.Detected.Add(Snapshots.Monitor("B", displayPath: "path-2", physicalIndex: 1));
        var display = new FakeDisplay();
        var settings = new AppSettings();
        // FakeMonitors fills both monitor-service arguments, and FakeDisplay fills the display
        // ones as well as the named hdr argument.
        var flyout = new MainViewModel(monitors, monitors, display, display, display, settings, new TestLog(), false, () => { }, hdr: display);

        // A silent refresh, as the App runs it while the flyout is hidden.
        Assert.Equal(MonitorRefreshResult.Usable, await flyout.RefreshAsync(true, MonitorDetectionMode.Full));
        Assert.Equal(["A", "B"], flyout.Monitors.Select(monitor => monitor.Id));
        // Each detected monitor also gets a profile in the settings, keyed by its stable id.
        Assert.Equal(["A", "B"], settings.Monitors.Select(profile => profile.StableId));

        monitors.Detected.RemoveAt(1);
        // A fast refresh is enough to drop the monitor that is gone.
        await flyout.RefreshAsync(true, MonitorDetectionMode.Fast);
        Assert.Equal(["A"], flyout.Monitors.Select(monitor => monitor.Id));

        monitors.Detected.Clear();
        // With nothing detected the refresh reports Empty rather than Usable, and the flyout flags
        // that it has no monitors.
        Assert.Equal(MonitorRefreshResult.Empty, await flyout.RefreshAsync(true, MonitorDetectionMode.Fast));
        Assert.True(flyout.HasNoMonitors);
    }

    // The flyout's other jobs (synchronized brightness, presets, focus, chill, layer writes) reach
    // Application.Current for the dispatcher and the status timer, which the Linux test host
    // cannot load; the arithmetic they rest on is tested here instead.

    [Theory]
    [InlineData(20u, 23u, new uint[] { 21, 22, 23 })]
    [InlineData(60u, 57u, new uint[] { 59, 58, 57 })]
    [InlineData(0u, 100u, new uint[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 })]
    [InlineData(33u, 50u, new uint[] { 35, 36, 38, 40, 42, 43, 45, 47, 48, 50 })]
    [InlineData(40u, 40u, new uint[0])]
    public void A_transition_steps_at_most_ten_times_and_ends_on_the_target(uint from, uint to, uint[] expected)
        => Assert.Equal(expected, MainViewModel.BuildBrightnessSteps(from, to));

    /// <summary>
    /// Skipped counts as success and an empty run is Success. Any failure next to a success makes
    /// PartialSuccess, even when the only failure is the input switch. When every monitor fails,
    /// the preset is Failed.
    /// </summary>
    [Theory]
    [InlineData(new[] { MonitorOperationStatus.Success, MonitorOperationStatus.Skipped }, null, PresetApplicationStatus.Success)]
    [InlineData(new MonitorOperationStatus[0], null, PresetApplicationStatus.Success)]
    [InlineData(new[] { MonitorOperationStatus.Success, MonitorOperationStatus.Failed }, null, PresetApplicationStatus.PartialSuccess)]
    [InlineData(new[] { MonitorOperationStatus.Success }, MonitorOperationStatus.Unavailable, PresetApplicationStatus.PartialSuccess)]
    [InlineData(new[] { MonitorOperationStatus.TimedOut, MonitorOperationStatus.Unsupported }, null, PresetApplicationStatus.Failed)]
    public void A_preset_outcome_sums_up_its_monitor_and_input_results(MonitorOperationStatus[] monitors, MonitorOperationStatus? input, PresetApplicationStatus expected)
    {
        // Monitor ids M0, M1 follow the position of each status.
        var results = monitors.Select((status, index) => new MonitorOperationResult($"M{index}", status, "")).ToArray();
        // An input result is attached only when the row gives an input status, always to M0 with
        // input code 0x11.
        PresetInputApplicationResult[] inputs = input is { } status
            ? [new PresetInputApplicationResult("M0", 0x11, new MonitorOperationResult("M0", status, ""))]
            : [];

        var result = MainViewModel.BuildApplyResult(Guid.Empty, results, inputs, null);

        Assert.Equal(expected, result.Status);
        // The input results come back as the very same array instance.
        Assert.Same(inputs, result.InputResults);
    }
}
