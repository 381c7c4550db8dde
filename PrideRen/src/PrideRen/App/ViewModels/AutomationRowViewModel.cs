/*
 * Backs one row of the automation rule list. Almost all of it is fixed at construction through
 * init-only properties. IsActive is the only value that changes later, and setting it raises
 * change notifications for the active dot and the accessible status that depend on it.
 * AccessibleName and AccessibleStatus build screen-reader text from the row's visible parts.
 */
namespace PrideRen.App.ViewModels;

using System.Linq;
using System.Runtime.CompilerServices;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

public sealed class AutomationRowViewModel : ObservableObject
{
    internal Automation Automation { get; init; }
    internal MonitorProfile MonitorProfile { get; init; }
    public required string StableKey { get; init; }
    public required AutomationRuleKind Kind { get; init; }
    public required AutomationRuleGroup Group { get; init; }
    public required string GroupLabel { get; init; }
    public required string Subject { get; init; }
    public required string Effect { get; init; }
    public string BehaviorSummary { get; init; } = string.Empty;
    public string Annotation { get; init; } = string.Empty;
    public string WarningAnnotation { get; init; } = string.Empty;
    public bool IsEffectWarning { get; init; }
    public bool HasBehaviorSummary => !string.IsNullOrWhiteSpace(BehaviorSummary);
    public bool HasAnnotation => !string.IsNullOrWhiteSpace(Annotation);
    public bool HasWarningAnnotation => !string.IsNullOrWhiteSpace(WarningAnnotation);

    private bool isActive;
    public bool IsActive
    {
        get => isActive;
        // Set returns false when the value is unchanged, so the dependent properties are raised
        // only on a real change. The other inputs to ShowActiveDot and AccessibleStatus are
        // init-only, so IsActive is the only one that needs these notifications.
        internal set
        {
            if (!Set(ref isActive, value)) return;
            Raise(nameof(ShowActiveDot));
            Raise(nameof(AccessibleStatus));
        }
    }

    public bool HasProblem { get; init; }
    public string ProblemTitle { get; init; } = string.Empty;
    public string ProblemBody { get; init; } = string.Empty;
    public string RepairHint { get; init; } = string.Empty;
    public bool HasRepairHint => !string.IsNullOrWhiteSpace(RepairHint);

    public bool IsPaused { get; init; }
    /// <summary>
    /// A problem or a pause hides the dot even while the rule is active.
    /// </summary>
    public bool ShowActiveDot => IsActive && !HasProblem && !IsPaused;

    /// <summary>
    /// Blank parts are dropped, so there is never an empty slot between two separators.
    /// </summary>
    public string AccessibleName
        => string.Join(PrideRen.Core.Resources.Strings.ListSeparator,
            new[] { Subject, Effect, BehaviorSummary, Annotation, WarningAnnotation }
                .Where(static part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Precedence is problem title first, then the paused text, then the active text. An inactive
    /// row with no problem and no pause returns an empty string.
    /// </summary>
    public string AccessibleStatus
    {
        get
        {
            if (HasProblem)
                return ProblemTitle;
            if (IsPaused)
                return global::App.Desktop.Localizer.Text(PrideRen.Core.Resources.Strings.AutomationStatusPaused);
            return IsActive ? global::App.Desktop.Localizer.Text(PrideRen.Core.Resources.Strings.AutomationStatusActive) : string.Empty;
        }
    }
}
