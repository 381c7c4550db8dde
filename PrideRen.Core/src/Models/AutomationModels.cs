using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed class Automation
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public AutomationTrigger? Trigger { get; set; }

    public Guid? PresetId { get; set; }
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(BatteryAutomationTrigger), "battery")]
[JsonDerivedType(typeof(AcPowerAutomationTrigger), "acPower")]
[JsonDerivedType(typeof(LowBatteryAutomationTrigger), "lowBattery")]
[JsonDerivedType(typeof(SessionLockAutomationTrigger), "sessionLock")]
[JsonDerivedType(typeof(SessionUnlockAutomationTrigger), "sessionUnlock")]
[JsonDerivedType(typeof(ResumeAutomationTrigger), "resume")]
[JsonDerivedType(typeof(DisplaySetAutomationTrigger), "displaySet")]
[JsonDerivedType(typeof(ApplicationAutomationTrigger), "application")]
public abstract class AutomationTrigger
{
}

public sealed class BatteryAutomationTrigger : AutomationTrigger
{
}

public sealed class AcPowerAutomationTrigger : AutomationTrigger
{
}

public sealed class LowBatteryAutomationTrigger : AutomationTrigger
{
    public int ThresholdPercent { get; set; } = AutomationSettings.DefaultLowBatteryThresholdPercent;
}

public sealed class SessionLockAutomationTrigger : AutomationTrigger
{
}

public sealed class SessionUnlockAutomationTrigger : AutomationTrigger
{
}

public sealed class ResumeAutomationTrigger : AutomationTrigger
{
}

public sealed class DisplaySetAutomationTrigger : AutomationTrigger
{
    public string Signature { get; set; } = string.Empty;
}

public sealed class ApplicationAutomationTrigger : AutomationTrigger
{
    public ApplicationMatchMode MatchMode { get; set; }

    public string ExecutableName { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string LastKnownPath { get; set; } = string.Empty;
}

public static class AutomationSettings
{
    public const int DefaultLowBatteryThresholdPercent = 30;

    public static Automation? FindAutomation<TTrigger>(this AppSettings settings)
        where TTrigger : AutomationTrigger
        => (settings.Automations ?? [])
            .LastOrDefault(automation => automation?.Trigger is TTrigger);

    public static int NormalizeLowBatteryThreshold(int? threshold)
    {
        return threshold is 10 or 20 or 30 or 40 or 50
            ? threshold.Value
            : DefaultLowBatteryThresholdPercent;
    }
}
