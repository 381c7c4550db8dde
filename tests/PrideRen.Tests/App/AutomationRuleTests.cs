using Adapters;
using App.SingleInstance;
using Microsoft.Win32;
using PrideRen.Core.Models;

namespace PrideRen.Tests.App;

/// <summary>The automation rules as the App joins them at run time.</summary>
public class AutomationRuleTests
{
    private sealed class FakeSessionNotifier : ISessionSwitchNotifier
    {
        private Action<SessionSwitchReason>? handler;

        public void SubscribeSessionSwitch(Action<SessionSwitchReason> handler) => this.handler += handler;

        public void UnsubscribeSessionSwitch(Action<SessionSwitchReason> handler) => this.handler -= handler;

        public void Begin()
        {
        }

        public void Raise(SessionSwitchReason reason) => handler?.Invoke(reason);

        public void Dispose()
        {
        }
    }

    [Fact]
    public async Task PausedPowerAndLockRulesApplyNoPreset()
    {
        var preset = new Preset { Name = "paused" };
        var settings = new AppSettings
        {
            Presets = [preset],
            Automations =
            [
                new Automation { Trigger = new BatteryAutomationTrigger(), PresetId = preset.Id, IsEnabled = false },
                new Automation { Trigger = new LowBatteryAutomationTrigger { ThresholdPercent = 20 }, PresetId = preset.Id, IsEnabled = false },
                new Automation { Trigger = new SessionLockAutomationTrigger(), PresetId = preset.Id, IsEnabled = false },
            ],
        };
        var applied = new List<string>();
        Task Apply(Preset p) { applied.Add(p.Name); return Task.CompletedTask; }

        var power = new PowerAutomationTests.FakePowerSource(new PowerState2(DisplayEventKind.Disconnected, 80));
        using var powerHandler = new PresetCommandHandler(settings, power, Apply, new TestLog());
        power.Raise(new PowerState2(DisplayEventKind.Changed, 10));
        await powerHandler.Pending;

        var session = new FakeSessionNotifier();
        using var sessionHandler = new SessionSwitchHandler(settings, session, Apply, new TestLog());
        session.Raise(SessionSwitchReason.SessionLock);
        await sessionHandler.GetPendingWork();

        Assert.Empty(applied);
    }
}
