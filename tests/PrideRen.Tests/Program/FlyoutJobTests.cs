/*
 * Builds a MonitorItemViewModel from one fake that fills every display-service slot, with an HDR
 * probe that the test completes by hand. The tests check that command availability is raised again
 * when the probe answers and when a new snapshot arrives. The card's probe task is awaited after
 * the result is set, so the card has handled the answer before the asserts.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.Program;

/// <summary>A monitor card's buttons follow the probed HDR state and each new snapshot.</summary>
public class FlyoutJobTests
{
    private sealed class LateHdrProbe : IDisplayScaleService, IDisplayRefreshRateService, IDisplayResolutionService, IHdrService
    {
        /// <summary>
        /// The probe stays pending until the test sets a result, so the card starts with no HDR
        /// state known.
        /// </summary>
        public TaskCompletionSource<HdrState> Probe { get; } = new();

        public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) => Probe.Task;

        /// <summary>
        /// Writes throw, so any attempt to change the display fails the test.
        /// </summary>
        public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<MonitorOperationResult> SetRefreshRateAsync(MonitorSnapshot target, double hertz, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private static MonitorItemViewModel Card(LateHdrProbe displays, MonitorSnapshot snapshot) =>
        new(snapshot, null, new FakeMonitors(), displays, displays, displays, displays, _ => { });

    [Fact]
    public async Task The_hdr_button_is_enabled_once_the_probe_finds_hdr()
    {
        var displays = new LateHdrProbe();
        var card = Card(displays, Snapshots.Monitor("A"));
        var raised = 0;
        // Counting raises checks that the card announces the change exactly once.
        card.ToggleHdrCommand.CanExecuteChanged += (_, _) => raised++;

        displays.Probe.SetResult(new HdrState(true, false, false));
        // Awaiting the card's own probe task lets it apply the result before the asserts run.
        await card.GetHdrProbeTask();

        Assert.True(card.ToggleHdrCommand.CanExecute(null));
        Assert.Equal(1, raised);
    }

    [Fact]
    public void A_new_snapshot_re_raises_the_power_button_and_the_brightness_slider()
    {
        // The first snapshot has no DDC, so the power command starts out disabled.
        var card = Card(new LateHdrProbe(), Snapshots.Monitor("A", supportsDdc: false));
        var raised = 0;
        var changed = new List<string?>();
        card.TogglePowerCommand.CanExecuteChanged += (_, _) => raised++;
        card.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // A default snapshot of the same monitor replaces it and enables the power command.
        card.ApplySnapshot(Snapshots.Monitor("A"));

        Assert.True(card.TogglePowerCommand.CanExecute(null));
        Assert.Equal(1, raised);
        Assert.Contains(nameof(MonitorItemViewModel.CanAdjustBrightness), changed);
    }
}
