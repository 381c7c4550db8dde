using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Turns the current <see cref="ApplicationCandidate"/> inventory into the picker's rows and
/// search state.
/// </summary>
public sealed class ApplicationPickerViewModel : ObservableObject
{
    private readonly IApplicationProcessProvider? _processProvider;
    private readonly Func<ApplicationAutomationTrigger, bool> _isDuplicate;
    private readonly Func<ApplicationAutomationTrigger, Automation?> _findDuplicate;
    private readonly string _repickExecutableName;
    private readonly List<ApplicationPickerRowViewModel> _allRows = [];

    private string _searchText = string.Empty;
    private bool _hasDuplicateConflict;
    private string _duplicateMessage = string.Empty;
    private Automation? _duplicateAutomation;
    private bool _isEmpty;
    private bool _loadFailed;

    public ApplicationPickerViewModel(
        IApplicationProcessProvider? processProvider,
        Func<ApplicationAutomationTrigger, bool> isDuplicate,
        Func<ApplicationAutomationTrigger, Automation?> findDuplicate,
        string? repickExecutableName = null)
    {
        _processProvider = processProvider;
        _isDuplicate = isDuplicate;
        _findDuplicate = findDuplicate;
        // Normalized once here so every row's MatchesCurrentRule compares against the same form
        // the grouping key uses; a null or blank name yields length zero and marks no row.
        _repickExecutableName = ApplicationAutomationMatcher.NormalizeExecutableName(repickExecutableName);
        // Runs in the constructor, so rows and the empty or failed flags are ready before any
        // binding reads them.
        Load();
    }

    public ObservableCollection<ApplicationPickerRowViewModel> Rows { get; } = new();

    /// <summary>True when loading succeeded but no running application was found.</summary>
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => _isEmpty = value;
    }

    /// <summary>True when enumerating running processes threw rather than merely finding none.</summary>
    public bool LoadFailed
    {
        get => _loadFailed;
        private set => _loadFailed = value;
    }

    /// <summary>A search is entered and nothing matched it.</summary>
    public bool HasNoResults =>
        !IsEmpty && !LoadFailed && Rows.Count == 0 && _searchText.Trim().Length > 0;

    /// <summary>Applications were loaded.</summary>
    public bool HasCandidates => !IsEmpty && !LoadFailed;

    /// <summary>
    /// The "no results" message, naming the query so the user can see what they were
    /// looking for.
    /// </summary>
    public string NoResultsText => Localizer.TranslateFormat(Strings.ApplicationPicker_NoResults, new object[] { _searchText.Trim() });

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public bool HasDuplicateConflict
    {
        get => _hasDuplicateConflict;
        private set => Set(ref _hasDuplicateConflict, value);
    }

    public string DuplicateMessage
    {
        get => _duplicateMessage;
        private set => Set(ref _duplicateMessage, value);
    }

    public Automation? DuplicateAutomation => _duplicateAutomation;

    /// <summary>
    /// Enumerates the running processes into rows.
    /// </summary>
    private void Load()
    {
        IReadOnlyList<ApplicationCandidate> candidates;
        try
        {
            // A missing provider is treated as finding nothing, which sets IsEmpty, not
            // LoadFailed.
            candidates = _processProvider?.GetRunningApplications() ?? Array.Empty<ApplicationCandidate>();
            LoadFailed = false;
        }
        catch
        {
            LoadFailed = true;
            candidates = Array.Empty<ApplicationCandidate>();
        }

        // Rows are rebuilt from scratch, so repeated loads never stack duplicates.
        _allRows.Clear();

        // One row per normalized executable name.
        foreach (var byName in candidates.GroupBy(c => ApplicationAutomationMatcher.NormalizeExecutableName(c.Identity.ExecutableName)))
        {
            // Candidates whose name normalizes to empty cannot be matched by name, so they get no
            // row.
            if (byName.Key.Length == 0)
            {
                continue;
            }

            var members = byName.ToArray();
            // The label comes from the first member that has a display name; only if none has one
            // does the first member stand in, which may leave the label blank.
            var representative = members.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.DisplayName))
                ?? members[0];
            // Several processes from the same file collapse to one entry, so paths differing only
            // in case count once. Members with no usable path are dropped here but stay in
            // Members.
            var distinctPathMembers = members
                .Select(c => new
                {
                    Candidate = c,
                    Path = ApplicationAutomationMatcher.NormalizeExecutablePath(c.Identity.ExecutablePath),
                })
                .Where(entry => entry.Path.Length > 0)
                .GroupBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                .Select(pathGroup => pathGroup.First().Candidate)
                .ToArray();

            _allRows.Add(new ApplicationPickerRowViewModel
            {
                DisplayName = representative.DisplayName,
                ExecutableName = representative.Identity.ExecutableName,
                Members = members,
                DistinctPathMembers = distinctPathMembers,
                MatchesCurrentRule = _repickExecutableName.Length > 0 &&
                    string.Equals(byName.Key, _repickExecutableName, StringComparison.OrdinalIgnoreCase),
            });
        }

        // When re-picking from a known executable, float that row to the top so the
        // user can see which row the current rule refers to.
        _allRows.Sort((a, b) =>
        {
            // Rows on the same side of the current-rule split are ordered by display name,
            // ignoring case.
            if (a.MatchesCurrentRule == b.MatchesCurrentRule)
            {
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            }

            return a.MatchesCurrentRule ? -1 : 1;
        });

        // Empty is reported only when listing worked, so a failure never also shows the empty
        // state.
        IsEmpty = !LoadFailed && _allRows.Count == 0;
        // Applies any search text already entered, so the visible rows are filtered from the
        // start.
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Rows are rebuilt from the full list each time, so narrowing and then widening a search
        // restores rows.
        Rows.Clear();
        var query = _searchText.Trim();
        // A query of only spaces counts as no query and shows every row.
        IEnumerable<ApplicationPickerRowViewModel> visible = query.Length == 0
            ? _allRows
            : _allRows.Where(c =>
                ContainsFolded(c.DisplayName, query) || ContainsFolded(c.ExecutableName, query));
        foreach (var c in visible)
        {
            Rows.Add(c);
        }

        // These properties are derived from Rows and the search text and have no setters, so they
        // are raised here after each refilter.
        Raise(nameof(HasNoResults));
        Raise(nameof(HasCandidates));
        Raise(nameof(NoResultsText));
    }

    /// <summary>
    /// Diacritic-folded, case-insensitive containment — so "tele" reaches an application
    /// called "Télécharger". Both sides are folded before they are compared.
    /// </summary>
    private static bool ContainsFolded(string candidate, string query) =>
        Fold(candidate).Contains(Fold(query), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips the nonspacing marks a D normalisation separates out — "é" becomes "e" plus the
    /// combining acute, and the acute is what is discarded. The result is then recomposed.
    /// </summary>
    private static string Fold(string value)
    {
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var folded = new System.Text.StringBuilder(decomposed.Length);
        // Each UTF-16 unit is tested on its own; combining marks split off by decomposition are
        // single units, so they are dropped here.
        foreach (var rune in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(rune) != UnicodeCategory.NonSpacingMark)
            {
                folded.Append(rune);
            }
        }

        // Recomposing keeps characters that had no mark in their usual composed form before the
        // comparison.
        return folded.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Picks a row by executable name. A row with several distinct paths is not resolved
    /// here — it returns an ambiguous outcome listing those paths.
    /// </summary>
    public ApplicationSelectionOutcome Select(ApplicationPickerRowViewModel row)
    {
        // Any earlier conflict banner is cleared first, so one left over from a previous pick
        // never shows against this one.
        DismissDuplicateConflict();

        if (row.IsAmbiguous)
        {
            // The caller must choose between ResolveSpecific and ResolveGeneric with these paths;
            // no trigger is built yet.
            return ApplicationSelectionOutcome.Ambiguous(row.DistinctPathMembers);
        }

        // With no usable path, the first member is used; the name-based match still needs only its
        // executable name.
        var representative = row.DistinctPathMembers.FirstOrDefault() ?? row.Members[0];
        return TriggerOrDuplicate(TriggerFor(representative, ApplicationMatchMode.ExecutableName));
    }

    /// <summary>
    /// Builds a name-matched trigger for an executable the user browsed to, described by the
    /// process provider when it can.
    /// </summary>
    public ApplicationSelectionOutcome Browse(string filePath)
    {
        DismissDuplicateConflict();

        var normalizedPath = ApplicationAutomationMatcher.NormalizeExecutablePath(filePath);
        // An empty or unusable path yields no outcome rather than a trigger with no name.
        if (normalizedPath.Length == 0)
        {
            return ApplicationSelectionOutcome.None;
        }

        ApplicationCandidate? described;
        try
        {
            // Describing is best effort; a missing provider or a throw falls back to a name taken
            // from the path itself.
            described = _processProvider?.DescribeExecutable(normalizedPath);
        }
        catch
        {
            described = null;
        }

        var executableName = described?.Identity.ExecutableName is { Length: > 0 } describedName
            ? describedName
            : ApplicationAutomationMatcher.NormalizeExecutableName(normalizedPath);
        if (executableName.Length == 0)
        {
            return ApplicationSelectionOutcome.None;
        }

        // The display name falls back to the executable name so the trigger always has a label.
        var displayName = described?.DisplayName is { Length: > 0 } d ? d : executableName;
        var trigger = new ApplicationAutomationTrigger
        {
            MatchMode = ApplicationMatchMode.ExecutableName,
            ExecutableName = executableName,
            ExecutablePath = normalizedPath,
            DisplayName = displayName,
            LastKnownPath = normalizedPath,
        };
        ApplicationAutomationMatcher.NormalizeTrigger(trigger);
        return TriggerOrDuplicate(trigger);
    }

    public ApplicationSelectionOutcome ResolveSpecific(ApplicationCandidate member)
    {
        DismissDuplicateConflict();
        return TriggerOrDuplicate(TriggerFor(member, ApplicationMatchMode.ExactPath));
    }

    public ApplicationSelectionOutcome ResolveGeneric(IReadOnlyList<ApplicationCandidate> members)
    {
        DismissDuplicateConflict();
        // Members must be non-empty; an empty list throws when members[0] is read.
        var representative = members.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.DisplayName)) ?? members[0];
        var trigger = new ApplicationAutomationTrigger
        {
            MatchMode = ApplicationMatchMode.ExecutableName,
            ExecutableName = representative.Identity.ExecutableName,
            ExecutablePath = string.Empty,
            DisplayName = representative.DisplayName,
            LastKnownPath = string.Empty,
        };
        ApplicationAutomationMatcher.NormalizeTrigger(trigger);
        return TriggerOrDuplicate(trigger);
    }

    public void DismissDuplicateConflict()
    {
        HasDuplicateConflict = false;
        DuplicateMessage = string.Empty;
        // Cleared through the field because DuplicateAutomation raises no change notification.
        _duplicateAutomation = null;
    }

    /// <summary>
    /// Returns the picked trigger, or records and reports the automation that already
    /// matches it.
    /// </summary>
    private ApplicationSelectionOutcome TriggerOrDuplicate(ApplicationAutomationTrigger trigger)
    {
        if (!_isDuplicate(trigger))
        {
            return ApplicationSelectionOutcome.Picked(trigger);
        }

        // The match may come back null even when isDuplicate said true; the conflict is reported
        // anyway.
        var existing = _findDuplicate(trigger);
        _duplicateAutomation = existing;
        // The message is set before the flag, so a view reacting to the flag already finds the
        // text.
        DuplicateMessage = Localizer.Translate(Strings.ApplicationPicker_DuplicateConflict);
        HasDuplicateConflict = true;
        return ApplicationSelectionOutcome.Duplicate(existing);
    }

    private static ApplicationAutomationTrigger TriggerFor(ApplicationCandidate member, ApplicationMatchMode mode)
    {
        // LastKnownPath starts equal to the chosen path.
        var trigger = new ApplicationAutomationTrigger
        {
            MatchMode = mode,
            ExecutableName = member.Identity.ExecutableName,
            ExecutablePath = member.Identity.ExecutablePath,
            DisplayName = member.DisplayName,
            LastKnownPath = member.Identity.ExecutablePath,
        };
        ApplicationAutomationMatcher.NormalizeTrigger(trigger);
        return trigger;
    }
}
