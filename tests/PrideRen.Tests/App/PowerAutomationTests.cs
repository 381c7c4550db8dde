/*
 * Tests that power-source changes drive preset automations, and that a resume event still runs its
 * after step. Run builds settings with a battery automation, an AC automation and, if asked, a
 * low-battery automation at 20%. It pushes a sequence of power states through a fake source into
 * PresetCommandHandler, waits on the handler's Pending task, and returns the names of the presets
 * applied, in order. The fake source keeps Current in step with each state it raises, so the
 * handler can read the state as well as receive it.
 */
using Adapters;
using App.Settings;
using Microsoft.Win32;
using PrideRen.Core.Models;

namespace PrideRen.Tests.App;

public class PowerAutomationTests
{
    // In PowerState2, Changed means on battery and Disconnected means on AC power.
    private static readonly PowerState2 Ac = new(DisplayEventKind.Disconnected, 80);

    /// <summary>
    /// A null percent stands for a charge level that is not known.
    /// </summary>
    private static PowerState2 Battery(int? percent) => new(DisplayEventKind.Changed, percent);

    /// <summary>
    /// Refresh and Dispose do nothing here, so the state changes only when a test calls Raise.
    /// </summary>
    internal sealed class FakePowerSource(PowerState2 current) : IDisplayEventSource
    {
        private Action<PowerState2>? changed;

        public PowerState2 Current { get; private set; } = current;

        public void AddChangedHandler(Action<PowerState2> handler) => changed += handler;

        public void RemoveChangedHandler(Action<PowerState2> handler) => changed -= handler;

        public void Refresh()
        {
        }

        public void Raise(PowerState2 state)
        {
            // Current is set before the handlers run, so a handler that reads Current sees the new
            // state.
            Current = state;
            changed?.Invoke(state);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// start is the state the handler finds at construction, and changes are raised one after
    /// another. The low preset exists in every run, but it is reachable only when withLowBattery
    /// adds its automation.
    /// </summary>
    private static async Task<List<string>> Run(PowerState2 start, bool withLowBattery, params PowerState2[] changes)
    {
        var battery = new Preset { Name = "battery" };
        var ac = new Preset { Name = "ac" };
        var low = new Preset { Name = "low" };
        var settings = new AppSettings
        {
            Presets = [battery, ac, low],
            Automations =
            [
                new Automation { Trigger = new BatteryAutomationTrigger(), PresetId = battery.Id },
                new Automation { Trigger = new AcPowerAutomationTrigger(), PresetId = ac.Id },
            ],
        };
        if (withLowBattery)
        {
            settings.Automations.Add(new Automation { Trigger = new LowBatteryAutomationTrigger { ThresholdPercent = 20 }, PresetId = low.Id });
        }

        var applied = new List<string>();
        var source = new FakePowerSource(start);
        // The apply callback only records the preset's name and completes at once, so the list
        // shows both the order and the number of applications.
        using var handler = new PresetCommandHandler(settings, source, preset => { applied.Add(preset.Name); return Task.CompletedTask; }, new TestLog());
        foreach (var change in changes)
        {
            source.Raise(change);
        }

        // Awaiting Pending lets work queued by the last change finish before the list is read; the
        // handler is disposed only after this.
        await handler.Pending;
        return applied;
    }

    [Fact]
    public async Task UnpluggingAndPluggingInApplyTheBatteryAndAcPresets()
    {
        // Trace: starting on AC, Battery(80) applies "battery", Battery(70) is still battery power
        // and applies nothing, and Ac applies "ac".
        Assert.Equal(new[] { "battery", "ac" }, await Run(Ac, true, Battery(80), Battery(70), Ac));
    }

    [Fact]
    public async Task ChargeFallingToTheThresholdOnBatteryAppliesTheLowBatteryPresetOnce()
    {
        // Trace: 40 and 21 are above the threshold of 20; 20 applies "low"; the unknown reading
        // and 15 add nothing.
        Assert.Equal(new[] { "low" }, await Run(Battery(40), true, Battery(21), Battery(20), Battery(null), Battery(15)));
        // Unplugging at a low charge counts as falling below it.
        Assert.Equal(new[] { "low" }, await Run(Ac, true, Battery(10)));
        // Without a low-battery automation, unplugging still applies the battery preset.
        Assert.Equal(new[] { "battery" }, await Run(Ac, false, Battery(10)));
    }

    /// <summary>
    /// Changed is public so the test can call it directly in place of a system power-mode event.
    /// </summary>
    private sealed class FakePowerModes : IPowerModeNotifier
    {
        public Action<PowerModes>? Changed;

        public void SubscribePowerMode(Action<PowerModes> handler) => Changed += handler;

        public void UnsubscribePowerMode(Action<PowerModes> handler) => Changed -= handler;

        public void Start()
        {
        }

        public void Dispose()
        {
        }
    }

    [Fact]
    public async Task ResumeRunsTheAfterStepEvenWhenTheMonitorRefreshFails()
    {
        var power = new FakePowerModes();
        var resumed = false;
        // The third argument is the monitor refresh, and it always throws; the last delegate sets
        // resumed, which must still run.
        using var scheduler = new ChillModeScheduler(new AppSettings(), power, () => throw new InvalidOperationException(),
            _ => Task.CompletedTask, new TestLog(), () => Task.CompletedTask, () => { resumed = true; return Task.CompletedTask; });

        // The null-forgiving call only works if the scheduler subscribed in its constructor;
        // otherwise Changed is null here.
        power.Changed!(PowerModes.Resume);
        await scheduler.PendingResume;

        Assert.True(resumed);
    }

    [Fact]
    public async Task FirstReadingAfterAnUnknownStateOnlyLearnsTheState()
    {
        // Connected is neither battery nor AC in PowerState2, so the starting state is unknown and
        // the first battery reading applies nothing.
        Assert.Empty(await Run(new PowerState2(DisplayEventKind.Connected, null), true, Battery(80)));
    }
}
