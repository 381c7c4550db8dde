using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// One row on the Automation management page.
///
/// Shows the category, type, the user's own name, subject, effect and behavior summary, the current
/// status dot, plain problem text with a repair hint, annotations, and a screen-reader equivalent of
/// the status dot.
///
/// It carries the exact actionable rule KIND so enable/disable/edit/detail/create never guess
/// from a category heading and never look up by display text.
/// </summary>
public sealed class AutomationRowViewModel : ObservableObject
{
    private bool _isActive;

    /// <summary>The parsed source. Held so View and Edit never need to re-parse for their identity.</summary>
    internal Automation Automation
    {
        // The null-forgiving default means an object initializer is expected to set this. Reading
        // it unset yields null.
        get; init;
    } = default!;

    /// <summary>The owning MonitorProfile (when this is a profile's REAL <see cref="Automation"/>);
    /// null otherwise. Lets path-based APIs address the owning profile directly instead of
    /// resolving it by NAME.</summary>
    internal MonitorProfile? MonitorProfile
    {
        get; init;
    }

    /// <summary><b>Globally unique</b> identity for THIS row. Always use this as the
    /// collection/selection key.</summary>
    public required string StableKey
    {
        get; init;
    }

    /// <summary>The exact actionable rule kind — never derived from a category heading.</summary>
    public required AutomationRuleKind Kind
    {
        get; init;
    }

    public required AutomationRuleGroup Group
    {
        get; init;
    }

    /// <summary>The category group's user-visible label.</summary>
    public required string GroupLabel
    {
        get; init;
    }

    /// <summary>The specific type, then the user's own name/alias.</summary>
    public required string Subject
    {
        get; init;
    }

    /// <summary>The effect.</summary>
    public required string Effect
    {
        get; init;
    }

    /// <summary>The per-rule behavior line. Empty while unknown (not yet loaded) — the View hides
    /// that line rather than guessing.</summary>
    public string BehaviorSummary
    {
        get; init;
    } = string.Empty;

    /// <summary>ViewModel annotation beyond the editable rule text. Empty while not yet loaded.</summary>
    public string Annotation
    {
        get; init;
    } = string.Empty;

    /// <summary>A WARNING-severity ViewModel annotation. Empty while not loaded.</summary>
    public string WarningAnnotation
    {
        get; init;
    } = string.Empty;

    /// <summary>
    /// Whitespace-only text counts as absent, so the View hides the line rather than showing a
    /// blank one.
    /// </summary>
    public bool HasBehaviorSummary => !string.IsNullOrWhiteSpace(BehaviorSummary);

    public bool HasAnnotation => !string.IsNullOrWhiteSpace(Annotation);

    public bool HasWarningAnnotation => !string.IsNullOrWhiteSpace(WarningAnnotation);

    /// <summary>True when <see cref="Effect"/> came from a recovered unknown/incomplete effect field,
    /// rather than from a known action. The row still displays it, clearly labelled.</summary>
    public bool IsEffectWarning
    {
        get; init;
    }

    // --- Status and problem ---------------------------------------------------------------------

    public bool HasProblem
    {
        get; init;
    }

    /// <summary>A plain, non-technical one-line reason. Empty when <see cref="HasProblem"/> is false.</summary>
    public string ProblemTitle
    {
        get; init;
    } = string.Empty;

    /// <summary>A 1-2 line plain explanation. Empty when <see cref="HasProblem"/> is false.</summary>
    public string ProblemBody
    {
        get; init;
    } = string.Empty;

    /// <summary>A concrete next step. Empty when <see cref="HasProblem"/> is false.</summary>
    public string RepairHint
    {
        get; init;
    } = string.Empty;

    public bool HasRepairHint => !string.IsNullOrWhiteSpace(RepairHint);

    public bool IsActive
    {
        get => _isActive;
        internal set
        {
            // ShowActiveDot and AccessibleStatus are computed from IsActive, so bindings need both
            // raised when it changes. HasProblem is init-only and never changes after
            // construction, so it needs no such notification.
            if (!Set(ref _isActive, value, nameof(IsActive)))
            {
                return;
            }

            Raise(nameof(ShowActiveDot));
            Raise(nameof(AccessibleStatus));
        }
    }

    /// <summary>
    /// The small success dot. A rule with a problem is intentionally NOT shown as active, even while
    /// its profile is active.
    /// </summary>
    public bool ShowActiveDot => IsActive && !HasProblem;

    // --- Screen-reader equivalents ----------------------------------------------------------------

    /// <summary>Combined spoken description of one row, so a blind user does not have to hunt for it.</summary>
    public string AccessibleName => string.Join(". ", new[]
    {
        Subject,
        Effect,
        BehaviorSummary,
        Annotation,
        WarningAnnotation,
    }.Where(static @field => !string.IsNullOrWhiteSpace(@field)));

    /// <summary>The spoken equivalent of the status dot. Never color-only.</summary>
    public string AccessibleStatus => HasProblem
        ? ProblemTitle
        : IsActive
            ? Localizer.Translate("Tray_Status_Effective")
            : string.Empty;
}

/// <summary>
/// One option in the add/edit automation type picker.
///
/// Groups the rule kinds into user-facing categories with per-type availability, so the View can
/// render one flat list grouped by category without pretending that a kind can be <i>added</i>
/// when it cannot.
/// </summary>
public sealed class AutomationTypeOptionViewModel : ObservableObject
{
    private bool _isVisible = true;

    /// <summary>The EXACT underlying kind this maps to — never re-derived from text.</summary>
    public required AutomationRuleKind Kind
    {
        get; init;
    }

    public required string Name
    {
        get; init;
    }

    /// <summary>Short helper text shown for this option.</summary>
    public required string Hint
    {
        get; init;
    }

    /// <summary>Whether this type can genuinely be ADDED right now.</summary>
    public required bool IsAvailable
    {
        get; init;
    }

    /// <summary>Why it isn't available when <see cref="IsAvailable"/> is false — empty otherwise.</summary>
    public string UnavailableReason
    {
        get; init;
    } = string.Empty;

    /// <summary>True when adding this type is blocked because a prerequisite preset must be set up
    /// first — distinct from "unavailable", so the UI can show a matching per-type badge.</summary>
    public bool NeedsPreset
    {
        get; init;
    }

    // --- Event/condition split ------------------------------------------------------------------

    /// <summary>True for an EVENT/TRIGGER type (when-X-happens); false for a CONDITION (X-is-currently-true).</summary>
    public bool IsEvent
    {
        get
        {
            AutomationRuleKind k = Kind;
            // Only these three kinds are classed as conditions. Every other kind, including any
            // kind added to the enum later, counts as an event.
            return !(k is AutomationRuleKind.Schedule or AutomationRuleKind.Application or AutomationRuleKind.Idle);
        }
    }

    public bool IsCondition => !IsEvent;

    /// <summary>The search filter: hides types that do not match the query.
    /// Ephemeral navigation state — NEVER written to the profile.</summary>
    public bool IsVisible
    {
        get => _isVisible;
        // This changes only View visibility and triggers no change callback.
        internal set => Set(ref _isVisible, value, nameof(IsVisible));
    }

    /// <summary>The category this type is grouped under.</summary>
    public AutomationRuleGroup Group => IsEvent ? AutomationRuleGroup.Event : AutomationRuleGroup.Condition;

    /// <summary>Heading for the column a card is listed under — plain text (never a glyph).</summary>
    public string GroupLabel => Localizer.Translate(IsEvent ? "Automation_Group_AfterStart" : "Automation_Group_WhileActive");

    public bool IsUnavailable => !IsAvailable;

    /// <summary>True only for an AVAILABLE type that has a real next step: scheduled rules and
    /// application rules.</summary>
    public bool HasNextStep
    {
        get
        {
            // An unavailable type never offers a next step, even for Schedule or Application.
            if (!IsAvailable)
            {
                return false;
            }

            AutomationRuleKind k = Kind;
            return k is AutomationRuleKind.Schedule or AutomationRuleKind.Application;
        }
    }

    /// <summary>The helper text for this type: the plain hint while available; while blocked, the
    /// reason when it adds something beyond the state marker, else the hint.</summary>
    public string Detail => IsAvailable
        ? Hint
        : UnavailableReason.Length > 0 && !string.Equals(UnavailableReason, StateBadge, StringComparison.Ordinal)
            ? UnavailableReason
            : Hint;

    /// <summary>The state marker shown next to the name of a BLOCKED type — names the reason WITHOUT
    /// colour or a glyph: "currently unavailable" / "set up first".</summary>
    public string StateBadge => IsAvailable
        ? string.Empty
        : Localizer.Translate(NeedsPreset ? "Automation_TypeBadge_SetupFirst" : "Automation_TypeBadge_Unavailable");

    /// <summary>The full spoken summary of a blocked type — state, reason, hint, deduplicated.</summary>
    public string AccessibleDescription => IsAvailable
        ? Hint
        : string.Join(
            ", ",
            new[] { StateBadge, UnavailableReason, Hint }
                .Where(static value => value.Length > 0)
                .Distinct(StringComparer.Ordinal));
}

/// <summary>
/// One option in the schedule rule target picker: a single monitor, or all monitors.
/// </summary>
/// <param name="MonitorId">The monitor this schedule rule targets, or null for a GLOBAL rule.</param>
/// <param name="Name">The display name of the option.</param>
/// <param name="IsAvailable">False when this target can't be chosen.</param>
/// <param name="UnavailableReason">Why, when <see cref="IsAvailable"/> is false, else empty.</param>
public sealed record ScheduleTargetOption(
    string? MonitorId,
    string Name,
    bool IsAvailable,
    string UnavailableReason)
{
    /// <summary>
    /// A null MonitorId means the rule applies to all monitors.
    /// </summary>
    public bool IsGlobal => MonitorId is null;

    /// <summary>The STATE marker for a BLOCKED option, empty otherwise — the reason is named by
    /// <see cref="UnavailableReason"/> next to it.</summary>
    public string AccessibleStatus => IsAvailable ? string.Empty : Localizer.Translate("Automation_TypeBadge_Unavailable");
}

/// <summary>
/// One row of the idle INPUT SELECTOR — a VM-owned row for one input source of a monitor.
/// </summary>
/// <remarks>
/// <see cref="Code"/> is fixed at construction and identifies the input.
/// </remarks>
public sealed class AutomationIdleInputViewModel : ObservableObject
{
    private bool _isSelected;
    private string _name;
    private readonly Action _changed;

    /// <summary>The input source code.</summary>
    public byte Code
    {
        get;
    }

    /// <summary>The user-facing name of the input.</summary>
    public string Name
    {
        get => _name;
        private set => Set(ref _name, value, nameof(Name));
    }

    /// <summary>
    /// The selection. A user change raises the change callback; <see cref="Apply"/> updates it
    /// without the callback.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback runs only when the value actually changes, so re-setting the same value
            // from the View does not count as an edit.
            if (!Set(ref _isSelected, value, nameof(IsSelected)))
            {
                return;
            }

            _changed();
        }
    }

    internal AutomationIdleInputViewModel(byte code, string name, bool isSelected, Action changed)
    {
        Code = code;
        _name = name;
        _isSelected = isSelected;
        _changed = changed;
    }

    /// <summary>Re-applies the model values WITHOUT raising the change callback. When
    /// <paramref name="preserveState"/> is set, the current selection is kept.</summary>
    internal void Apply(string name, bool isSelected, bool preserveState)
    {
        Name = name;
        if (!preserveState)
        {
            // This writes the field directly, for the same reason: a re-apply notifies the binding
            // but must not fire _changed as though the user had changed the selection.
            Set(ref _isSelected, isSelected, nameof(IsSelected));
        }
    }
}

/// <summary>
/// One target row of the idle INPUT SELECTOR — a monitor, its status label, the enable checkbox,
/// and the input rows for that monitor.
/// </summary>
public sealed class AutomationIdleTargetViewModel : ObservableObject
{
    private bool _isEnabled;
    private string _displayName;
    private string _status;
    private readonly ObservableCollection<AutomationIdleInputViewModel> _inputs = new();
    private readonly Action _changed;
    private readonly string? _monitorId;

    /// <summary>The identity of the monitor this row targets. May be null.</summary>
    public string? MonitorId => _monitorId;

    /// <summary>The monitor's display name.</summary>
    public string DisplayName
    {
        get => _displayName;
        private set => Set(ref _displayName, value, nameof(DisplayName));
    }

    /// <summary>The monitor's status label.</summary>
    public string Status
    {
        get => _status;
        private set
        {
            // HasStatus depends on Status, so it is raised here, and only when Status really
            // changed.
            if (!Set(ref _status, value, nameof(Status)))
            {
                return;
            }

            Raise(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    /// <summary>The input rows for this monitor, kept in the order of the last applied list.</summary>
    public ObservableCollection<AutomationIdleInputViewModel> Inputs => _inputs;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // As with the input rows, an unchanged value returns early and does not invoke the
            // callback.
            if (!Set(ref _isEnabled, value, nameof(IsEnabled)))
            {
                return;
            }

            _changed();
        }
    }

    internal AutomationIdleTargetViewModel(string? monitorId, string displayName, bool isEnabled, string status, Action changed)
    {
        _monitorId = monitorId;
        _displayName = displayName;
        _isEnabled = isEnabled;
        _status = status;
        _changed = changed;
    }

    /// <summary>
    /// Re-applies the model values: updates name/status/enable and syncs the input rows to the
    /// wanted <paramref name="inputs"/> list. When <paramref name="preserveState"/> is set, the
    /// current enable state and selections are kept.
    /// </summary>
    internal void Apply(string displayName, string status, bool isEnabled, IEnumerable<(byte Code, string Name, bool IsSelected)> inputs, bool preserveState)
    {
        DisplayName = displayName;
        Status = status;
        (byte Code, string Name, bool IsSelected)[] wanted = inputs.ToArray();

        // Remove stale rows first, then update/insert into wanted order.
        HashSet<byte> wantedCodes = wanted.Select(static input => input.Code).ToHashSet();
        // Stale rows are removed before the ordering pass, so that each insert and move index
        // below refers only to rows that are still wanted. For example, with rows A, B, C and a
        // wanted list C, A, row B is dropped first, leaving A, C. At index 0, row C moves from 1
        // to 0, giving C, A.
        for (int i = _inputs.Count - 1; i >= 0; i--)
        {
            if (!wantedCodes.Contains(_inputs[i].Code))
            {
                _inputs.RemoveAt(i);
            }
        }

        // After this loop, Inputs matches the wanted order exactly. Each index is filled by either
        // an insert or a move, and everything earlier is already in place.
        for (int index = 0; index < wanted.Length; index++)
        {
            (byte code, string name, bool selected) = wanted[index];
            AutomationIdleInputViewModel? row = _inputs.FirstOrDefault(input => input.Code == code);
            if (row == null)
            {
                // A row that is new always takes the wanted selection, even when preserveState is
                // set, because there is no earlier state to keep. It shares this target's change
                // callback, so a user tick on any input notifies the same owner.
                row = new AutomationIdleInputViewModel(code, name, selected, _changed);
                _inputs.Insert(index, row);
            }
            else
            {
                // Name is refreshed even when preserveState is set. Only the selection is kept.
                row.Apply(name, selected, preserveState);
                int current = _inputs.IndexOf(row);
                if (current != index)
                {
                    _inputs.Move(current, index);
                }
            }
        }

        // The backing field is written through Set, not through the IsEnabled setter. This means a
        // model re-apply raises PropertyChanged but never the change callback, which would
        // otherwise report a user edit.
        if (!preserveState)
        {
            Set(ref _isEnabled, isEnabled, nameof(IsEnabled));
        }
    }
}
