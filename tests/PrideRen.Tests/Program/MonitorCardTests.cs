/*
 * Checks a MonitorItemViewModel's brightness slider and input buttons against FakeMonitors, with
 * every display-service write refused. The slider sends nothing until armed, rounds the value it
 * writes, and reads the monitor back when a write fails. Pressing an input button switches the
 * input and makes the remaining inputs the KVM targets.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.Program;

/// <summary>A monitor card of the flyout: its slider and input buttons against a faked monitor.</summary>
public class MonitorCardTests
{
    private sealed class NoDisplayChanges : IDisplayScaleService, IDisplayRefreshRateService, IDisplayResolutionService, IHdrService
    {
        public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) => Refused(target);

        public Task<MonitorOperationResult> SetRefreshRateAsync(MonitorSnapshot target, double hertz, CancellationToken cancellationToken = default) => Refused(target);

        public Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default) => Refused(target);

        public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) => Task.FromResult(new HdrState(false, false, false));

        public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default) => Refused(target);

        /// <summary>
        /// Refusal is Unsupported rather than Failed, and no test here expects a display write to
        /// succeed.
        /// </summary>
        private static Task<MonitorOperationResult> Refused(MonitorSnapshot target) =>
            Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unsupported, "refused"));
    }

    /// <summary>
    /// Status messages from the card go into the given list.
    /// </summary>
    private static MonitorItemViewModel Card(FakeMonitors monitors, List<string> status, IReadOnlyList<InputSource>? inputs = null, byte? currentInput = null)
    {
        var displays = new NoDisplayChanges();
        var snapshot = Snapshots.Monitor("A", inputs: inputs, currentInput: currentInput);
        return new MonitorItemViewModel(snapshot, null, monitors, displays, displays, displays, displays, status.Add);
    }

    [Theory]
    [InlineData(MonitorOperationStatus.Success, 42.6, 43u)] // 42.6 goes out as 43 and the slider stays
    [InlineData(MonitorOperationStatus.Failed, 50.0, 50u)] // a refused write reads the monitor back
    public async Task The_brightness_slider_writes_the_rounded_value(MonitorOperationStatus device, double shown, uint onMonitor)
    {
        var monitors = new FakeMonitors { Status = device };
        // The monitor starts at 50, which is what a failed write reads back.
        monitors.Values[("A", "brightness")] = 50;
        var card = Card(monitors, []);

        card.Brightness = 42.6; // not armed yet: a binding's echo, nothing is sent
        Assert.Empty(monitors.Calls);
        // Only after arming does a slider change go out to the monitor.
        card.ArmBrightnessInput();
        card.Brightness = 42.6;
        await card.GetBrightnessIdle();
        await Task.Delay(50); // the read-back after a refused write starts when the queue goes idle

        // The write is the rounded 43 in both cases; only what the monitor keeps and what the
        // slider shows differ.
        Assert.Equal("set brightness A 43", monitors.Calls[0]);
        Assert.Equal(onMonitor, monitors.Values[("A", "brightness")]);
        Assert.Equal(shown, card.Brightness);
        Assert.False(card.IsApplyingBrightness);
    }

    [Fact]
    public async Task An_input_button_switches_the_input_and_leaves_the_others_as_kvm_targets()
    {
        var monitors = new FakeMonitors();
        InputSource[] inputs = [new(0x0F, "DisplayPort"), new(0x11, "HDMI 1"), new(0x12, "HDMI 2")];
        var card = Card(monitors, [], inputs, currentInput: 0x0F);
        // The current input 0x0F marks the DisplayPort button active on creation.
        Assert.True(card.InputButtons[0].IsActive);

        card.InputButtons[1].SelectCommand.Execute(null);
        await card.GetInputIdle();

        // 0x11 for HDMI 1 appears in the call log in decimal, as 17.
        Assert.Contains("set input A 17", monitors.Calls);
        Assert.Equal([false, true, false], card.InputButtons.Select(button => button.IsActive));
        // The KVM targets are the inactive inputs, in button order.
        Assert.Equal([(byte)0x0F, (byte)0x12], card.KvmTargetInputs.Select(input => input.Code));
    }
}
