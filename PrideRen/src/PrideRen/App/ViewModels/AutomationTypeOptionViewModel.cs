/*
 * Describes one entry in the rule-type picker. From the rule kind it derives whether the entry is
 * an event or a condition, along with its group header. From availability it derives the state
 * badge, the detail text and the accessible description. IsVisible is the only mutable state and
 * can only be set from inside the assembly.
 */
namespace PrideRen.App.ViewModels;

using System.Linq;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

public sealed class AutomationTypeOptionViewModel : ObservableObject
{
    public required AutomationRuleKind Kind { get; init; }
    public required string Name { get; init; }
    public required string Hint { get; init; }
    public required bool IsAvailable { get; init; }
    public string UnavailableReason { get; init; } = string.Empty;
    public bool NeedsPreset { get; init; }
    /// <summary>
    /// Idle is neither an event nor a condition by these two tests, but Group still places it under
    /// Condition because Group checks only IsEvent.
    /// </summary>
    public bool IsEvent => Kind is not (AutomationRuleKind.Schedule or AutomationRuleKind.Application
        or AutomationRuleKind.Idle);
    public bool IsCondition => Kind is AutomationRuleKind.Schedule or AutomationRuleKind.Application;

    private bool isVisible = true;
    public bool IsVisible
    {
        get => isVisible;
        internal set => Set(ref isVisible, value);
    }

    public AutomationRuleGroup Group => IsEvent
        ? AutomationRuleGroup.Event
        : AutomationRuleGroup.Condition;

    public string GroupLabel => Group == AutomationRuleGroup.Event
        ? global::App.Desktop.Localizer.Text(PrideRen.Core.Resources.Strings.AutomationTypeEventHeader)
        : global::App.Desktop.Localizer.Text(PrideRen.Core.Resources.Strings.AutomationTypeConditionHeader);

    public bool IsUnavailable => !IsAvailable;
    /// <summary>
    /// The or-pattern applies only to Kind, so this is true only for an available Schedule or
    /// Application entry.
    /// </summary>
    public bool HasNextStep => IsAvailable && Kind is AutomationRuleKind.Schedule or AutomationRuleKind.Application;

    /// <summary>
    /// The unavailable reason replaces the hint only when it adds something. If it is empty or
    /// matches the badge text exactly, the hint is shown instead.
    /// </summary>
    public string Detail => !IsAvailable && UnavailableReason.Length > 0 && !string.Equals(UnavailableReason, StateBadge, System.StringComparison.Ordinal)
        ? UnavailableReason
        : Hint;

    public string StateBadge => !IsAvailable
        ? global::App.Desktop.Localizer.Text(NeedsPreset ? PrideRen.Core.Resources.Strings.TypePickerNeedsPreset : PrideRen.Core.Resources.Strings.TypePickerUnavailable)
        : string.Empty;

    /// <summary>
    /// Empty parts are dropped and exact duplicates removed. A badge "X", a reason "X" and a hint
    /// "H" give "X", the separator, then "H".
    /// </summary>
    public string AccessibleDescription => !IsAvailable
        ? string.Join(PrideRen.Core.Resources.Strings.ListSeparator,
            new[] { StateBadge, UnavailableReason, Hint }
                .Where(static part => part.Length > 0)
                .Distinct(System.StringComparer.Ordinal))
        : Hint;
}
