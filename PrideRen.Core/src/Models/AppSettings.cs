using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

/// <summary>
/// Identifies an application independently from its display name.
/// The executable name is the broad compatibility identifier.
/// The normalized path and optional package identity narrow the match.
/// </summary>
public sealed record ApplicationIdentity(
    string ExecutableName,
    string ExecutablePath,
    string ApplicationUserModelId = "");

/// <summary>
/// A user-selected application. The display name is informational only.
/// </summary>
public sealed record ApplicationCandidate(
    ApplicationIdentity Identity,
    string DisplayName);

public sealed record ForegroundApplicationResolution(
    ForegroundApplicationResolutionKind Kind,
    ApplicationIdentity? Application);

public sealed class Automation
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public AutomationTrigger? Trigger { get; set; }

    public Guid? PresetId { get; set; }

    public bool IsEnabled { get; set; } = true;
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
    public string ExecutableName { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string LastKnownPath { get; set; } = string.Empty;

    public ApplicationMatchMode MatchMode { get; set; }

    [JsonIgnore]
    public string ApplicationUserModelId { get; set; } = string.Empty;
}

public static class AutomationSettings
{
    public const int DefaultLowBatteryThresholdPercent = 30;

    public static Automation? FindAutomation<TTrigger>(this AppSettings settings)
        where TTrigger : AutomationTrigger =>
        (settings.Automations ?? [])
        .Where(static automation => automation?.Trigger is TTrigger)
        .LastOrDefault();

    public static Automation? FindEnabledAutomation<TTrigger>(this AppSettings settings)
        where TTrigger : AutomationTrigger =>
        (settings.Automations ?? [])
        .Where(static automation => automation is { IsEnabled: true } && automation.Trigger is TTrigger)
        .LastOrDefault();

    public static int NormalizeLowBatteryThreshold(int? threshold) =>
        threshold is 10 or 20 or 30 or 40 or 50
            ? threshold.Value
            : DefaultLowBatteryThresholdPercent;
}
