using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using PrideRen.App.Localization;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

/// <summary>Outcome of one attempt to commit a running-app, browsed-file or group-member
/// selection.</summary>
public sealed class ApplicationSelectionOutcome
{
    /// <summary>
    /// These are shared instances, so outcomes without a payload are compared by Kind rather than
    /// by reference.
    /// </summary>
    public static readonly ApplicationSelectionOutcome None = new() { Kind = ApplicationSelectionKind.None };
    public static readonly ApplicationSelectionOutcome Unsupported = new() { Kind = ApplicationSelectionKind.Unsupported };

    public required ApplicationSelectionKind Kind { get; init; }

    /// <summary>The newly built trigger; populated only for <see cref="ApplicationSelectionKind.Picked"/>.</summary>
    public ApplicationAutomationTrigger? Trigger { get; init; }

    /// <summary>The group members the rule's identity resolved to; populated only for
    /// <see cref="ApplicationSelectionKind.Ambiguous"/>.</summary>
    public IReadOnlyList<ApplicationCandidate>? AmbiguousMembers { get; init; }

    /// <summary>The existing automation claiming the selected process; populated only for
    /// <see cref="ApplicationSelectionKind.Duplicate"/>.</summary>
    public Automation? DuplicateAutomation { get; init; }

    public static ApplicationSelectionOutcome Picked(ApplicationAutomationTrigger trigger) =>
        new() { Kind = ApplicationSelectionKind.Picked, Trigger = trigger };

    public static ApplicationSelectionOutcome Ambiguous(IReadOnlyList<ApplicationCandidate> members) =>
        new() { Kind = ApplicationSelectionKind.Ambiguous, AmbiguousMembers = members };

    public static ApplicationSelectionOutcome Duplicate(Automation automation) =>
        new() { Kind = ApplicationSelectionKind.Duplicate, DuplicateAutomation = automation };
}

/// <summary>One picker row: the running instances that share a normalized executable name.</summary>
public sealed class ApplicationPickerRowViewModel
{
    public required string DisplayName { get; init; }
    public required string ExecutableName { get; init; }

    /// <summary>Every running instance in the group.</summary>
    public required IReadOnlyList<ApplicationCandidate> Members { get; init; }

    /// <summary>One instance per distinct executable path or packaged identity.</summary>
    public required IReadOnlyList<ApplicationCandidate> DistinctPathMembers { get; init; }

    /// <summary>True for the row of the rule being repicked.</summary>
    public bool MatchesCurrentRule { get; init; }

    /// <summary>True when the name stands for more than one installed executable, so the user must
    /// choose between them (or the generic name scope).</summary>
    public bool IsAmbiguous => DistinctPathMembers.Count > 1;
}

/// <summary>
/// Groups running applications by normalized executable name and turns a picked row, a browsed file
/// or a group member into a trigger. Shared window hosts are refused whenever an exact path is
/// required.
/// </summary>
public sealed class ApplicationPickerViewModel : ObservableObject
{
    private readonly IApplicationProcessProvider processProvider;
    private readonly Func<ApplicationAutomationTrigger, bool> isDuplicate;
    private readonly Func<ApplicationAutomationTrigger, Automation?> findDuplicate;
    private readonly List<ApplicationPickerRowViewModel> allRows = new();
    private string searchText = string.Empty;
    private bool hasDuplicateConflict;
    private string duplicateMessage = string.Empty;
    private Automation? duplicateAutomation;
    private bool isEmpty;
    private bool loadFailed;
    private readonly bool requiresExactPath;
    private readonly bool allowsPackagedIdentity;
    private readonly string currentExecutableName;
    private bool hasUnsupportedSelection;

    public ObservableCollection<ApplicationPickerRowViewModel> Rows { get; } = new();

    /// <summary>True when no running application qualifies for selection.</summary>
    public bool IsEmpty
    {
        get => isEmpty;
        private set => isEmpty = value;
    }

    /// <summary>True when reading the running-process snapshot threw; the list is unavailable
    /// and must not be presented as a successful empty enumeration.</summary>
    public bool LoadFailed
    {
        get => loadFailed;
        private set => loadFailed = value;
    }

    /// <summary>True when qualifying applications exist but the current search text matches none
    /// of them, so the empty state must say so instead of implying no application is running.</summary>
    public bool HasNoResults => !IsEmpty && !LoadFailed && Rows.Count == 0 && searchText.Trim().Length > 0;

    /// <summary>True when an enumerated list (possibly filtered to zero rows by an active
    /// search) should be presented; false only for an empty or failed enumeration, both of
    /// which own their own full-width state element.</summary>
    public bool HasCandidates => !IsEmpty && !LoadFailed;

    public string NoResultsText => AppLocalization.Localizer.Format(UiTextKeys.ApplicationPickerNoResults, searchText.Trim());

    public string SearchText
    {
        get => searchText;
        set
        {
            // Set returns true only when the value actually changed, so the list is refiltered
            // only on a real edit.
            if (Set(ref searchText, value, nameof(SearchText)))
            {
                ApplyFilter();
            }
        }
    }

    public bool HasDuplicateConflict
    {
        get => hasDuplicateConflict;
        private set => Set(ref hasDuplicateConflict, value, nameof(HasDuplicateConflict));
    }

    public string DuplicateMessage
    {
        get => duplicateMessage;
        private set => Set(ref duplicateMessage, value, nameof(DuplicateMessage));
    }

    public Automation? DuplicateAutomation => duplicateAutomation;

    /// <summary>True when a selection must resolve to one exact executable path or packaged
    /// identity; shared window hosts and candidates with neither are rejected at selection time.</summary>
    public bool RequiresExactPath => requiresExactPath;

    /// <summary>True when the caller accepts a packaged application identity.</summary>
    public bool AllowsPackagedIdentity => allowsPackagedIdentity;

    public bool AllowsGenericSelection => !RequiresExactPath;

    /// <summary>True when the last selection attempt was refused because the chosen
    /// application cannot satisfy the current picker's identity contract.</summary>
    public bool HasUnsupportedSelection
    {
        get => hasUnsupportedSelection;
        private set => Set(ref hasUnsupportedSelection, value, nameof(HasUnsupportedSelection));
    }

    public string UnsupportedMessage => AppLocalization.Localizer.Get(UiTextKeys.ApplicationPickerUnsupportedSelection);

    public ApplicationPickerViewModel(
        IApplicationProcessProvider processProvider,
        Func<ApplicationAutomationTrigger, bool> isDuplicate,
        Func<ApplicationAutomationTrigger, Automation?> findDuplicate,
        string? repickExecutableName = null,
        bool requiresExactPath = false,
        bool allowsPackagedIdentity = false)
    {
        this.processProvider = processProvider;
        this.isDuplicate = isDuplicate;
        this.findDuplicate = findDuplicate;
        this.requiresExactPath = requiresExactPath;
        this.allowsPackagedIdentity = allowsPackagedIdentity;
        currentExecutableName = ApplicationAutomationMatcher.NormalizeExecutableName(repickExecutableName);

        LoadRunningApplications();
    }

    public void DismissDuplicateConflict()
    {
        HasDuplicateConflict = false;
        DuplicateMessage = string.Empty;
        duplicateAutomation = null;
        Raise(nameof(DuplicateAutomation));
        HasUnsupportedSelection = false;
    }

    private void LoadRunningApplications()
    {
        IReadOnlyList<ApplicationCandidate> snapshot;
        try
        {
            // A null provider is not a failure: it yields an empty snapshot with LoadFailed false,
            // so IsEmpty becomes true.
            snapshot = processProvider?.GetRunningApplications() ?? Array.Empty<ApplicationCandidate>();
            LoadFailed = false;
        }
        catch
        {
            // Treat any fault as an unavailable enumeration rather than crashing the picker.
            LoadFailed = true;
            snapshot = Array.Empty<ApplicationCandidate>();
        }

        allRows.Clear();
        foreach (IGrouping<string, ApplicationCandidate> nameGroup in snapshot.GroupBy(
                     candidate => ApplicationAutomationMatcher.NormalizeExecutableName(candidate.Identity.ExecutableName)))
        {
            // Candidates whose executable name normalizes to empty never reach any row, so they
            // cannot be selected here.
            if (nameGroup.Key.Length == 0)
            {
                continue;
            }

            ApplicationCandidate[] members = nameGroup.ToArray();
            // Members is never empty because GroupBy yields no empty groups, so members[0] is a
            // safe fallback when every display name is blank.
            ApplicationCandidate representative = members.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.DisplayName)) ?? members[0];
            // Keys are compared case-insensitively and the first candidate for each key wins. For
            // example, "file:C:\A\x.exe" and "FILE:c:\a\X.EXE" become one member.
            ApplicationCandidate[] distinctPathMembers = members
                .Select(candidate =>
                {
                    // Packaged identity is the AUMID, so two packaged apps with no
                    // process image are still distinct members; keying offers off the executable
                    // path alone would collapse every packaged app into one un-offerable entry.
                    // The 'id:/file:' prefixes keep a path and an AUMID from ever comparing equal.
                    string? aumid = WindowPlacementApplicationIdentity.NormalizeAumid(candidate.Identity.ApplicationUserModelId);
                    // A candidate with neither an AUMID nor a path gets an empty key. It is then
                    // dropped from DistinctPathMembers but still counts in Members.
                    string key = aumid is not { Length: > 0 }
                        ? ApplicationAutomationMatcher.NormalizeExecutablePath(candidate.Identity.ExecutablePath) is { Length: > 0 } path
                            ? "file:" + path
                            : string.Empty
                        : "id:" + aumid;
                    return (Candidate: candidate, Key: key);
                })
                .Where(entry => entry.Key.Length > 0)
                .GroupBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pathGroup => pathGroup.First().Candidate)
                .ToArray();

            allRows.Add(new ApplicationPickerRowViewModel
            {
                DisplayName = representative.DisplayName,
                ExecutableName = representative.Identity.ExecutableName,
                Members = members,
                DistinctPathMembers = distinctPathMembers,
                MatchesCurrentRule = currentExecutableName.Length > 0 && string.Equals(nameGroup.Key, currentExecutableName, StringComparison.OrdinalIgnoreCase)
            });
        }

        // The row for the rule being repicked sorts first, and the rest sort by display name,
        // ignoring case.
        allRows.Sort((left, right) =>
        {
            if (left.MatchesCurrentRule != right.MatchesCurrentRule)
            {
                return left.MatchesCurrentRule ? -1 : 1;
            }

            return string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase);
        });

        // A failed load leaves IsEmpty false, so the empty and failed states never hold at the
        // same time.
        IsEmpty = !LoadFailed && allRows.Count == 0;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        // A whitespace-only search shows every row and does not count as an active search for
        // HasNoResults.
        string term = searchText.Trim();
        IEnumerable<ApplicationPickerRowViewModel> filtered = term.Length == 0
            ? allRows
            : allRows.Where(row =>
                ContainsIgnoreDiacritics(row.DisplayName, term)
                || ContainsIgnoreDiacritics(row.ExecutableName, term));

        foreach (ApplicationPickerRowViewModel row in filtered)
        {
            Rows.Add(row);
        }

        // HasNoResults depends on the filtered Rows.Count, so it is raised after Rows has been
        // repopulated. HasCandidates and NoResultsText are raised alongside it because the
        // view's candidate-list and state-element bindings depend on them.
        Raise(nameof(HasNoResults));
        Raise(nameof(HasCandidates));
        Raise(nameof(NoResultsText));
    }

    /// <summary>Builds a trigger from a grouped picker row. An ambiguous row yields no single
    /// committable identity, so the caller must surface the exact-candidate picker instead.</summary>
    public ApplicationSelectionOutcome Select(ApplicationPickerRowViewModel row)
    {
        // Each attempt first clears the conflict and unsupported state, so banners from an earlier
        // attempt do not linger.
        DismissDuplicateConflict();
        if (row.IsAmbiguous)
        {
            // Only the deduplicated members are offered, not every running instance.
            return ApplicationSelectionOutcome.Ambiguous(row.DistinctPathMembers);
        }

        // This is null when no member has a path or an AUMID.
        ApplicationCandidate? packagedMember = row.DistinctPathMembers.FirstOrDefault();
        // Under the exact-path contract, the selection is refused when there is no identifiable
        // member, when the member is a shared window host, or when it has neither a path nor an
        // AUMID.
        if (requiresExactPath && (packagedMember is null
            || ApplicationAutomationMatcher.IsSharedWindowHost(packagedMember.Identity.ExecutableName)
            || (packagedMember.Identity.ExecutablePath.Length == 0
                && WindowPlacementApplicationIdentity.NormalizeAumid(packagedMember.Identity.ApplicationUserModelId).Length == 0)))
        {
            HasUnsupportedSelection = true;
            return ApplicationSelectionOutcome.Unsupported;
        }

        // Without the exact-path contract, a row with no identifiable member falls back to its
        // first instance and matches by executable name.
        ApplicationCandidate representative = packagedMember ?? row.Members[0];
        return BuildSelection(BuildTrigger(representative, requiresExactPath ? ApplicationMatchMode.ExecutablePath : ApplicationMatchMode.ExecutableName));
    }

    /// <summary>Builds a trigger from a file selected by Browse.</summary>
    public ApplicationSelectionOutcome Browse(string filePath)
    {
        DismissDuplicateConflict();
        // An unusable path returns None without setting HasUnsupportedSelection, so nothing is
        // reported to the user.
        string availabilityPath = ApplicationAutomationMatcher.NormalizeExecutablePath(filePath);
        if (availabilityPath.Length == 0)
        {
            return ApplicationSelectionOutcome.None;
        }

        // Describing the executable is best-effort: the file can disappear before its identity
        // is read, so fall back to the executable name when name or description is absent.
        ApplicationCandidate? described;
        try
        {
            described = processProvider?.DescribeExecutable(availabilityPath);
        }
        catch
        {
            described = null;
        }

        // The described name is preferred, and the name derived from the path is the fallback.
        string executableName = described?.Identity.ExecutableName is { Length: > 0 } describedName
            ? describedName
            : ApplicationAutomationMatcher.NormalizeExecutableName(availabilityPath);
        if (executableName.Length == 0)
        {
            return ApplicationSelectionOutcome.None;
        }

        // The path is always non-empty here, so only the shared-host rule can refuse a browsed
        // file.
        if (requiresExactPath && ApplicationAutomationMatcher.IsSharedWindowHost(executableName))
        {
            HasUnsupportedSelection = true;
            return ApplicationSelectionOutcome.Unsupported;
        }

        // The display name falls back to the executable name, so it is never empty.
        string displayName = described?.DisplayName is { Length: > 0 } describedDisplayName ? describedDisplayName : executableName;
        ApplicationAutomationTrigger trigger = new()
        {
            MatchMode = requiresExactPath
                ? ApplicationMatchMode.ExecutablePath
                : ApplicationMatchMode.ExecutableName,
            ExecutableName = executableName,
            ExecutablePath = availabilityPath,
            DisplayName = displayName,
            LastKnownPath = availabilityPath
        };

        ApplicationAutomationMatcher.NormalizeTrigger(trigger);
        return BuildSelection(trigger);
    }

    /// <summary>Builds an exact trigger for one concrete group member.</summary>
    public ApplicationSelectionOutcome ResolveSpecific(ApplicationCandidate member)
    {
        DismissDuplicateConflict();
        // Only the shared-host rule is checked here, and the member's own path and AUMID are
        // carried into an exact trigger.
        if (requiresExactPath && ApplicationAutomationMatcher.IsSharedWindowHost(member.Identity.ExecutableName))
        {
            HasUnsupportedSelection = true;
            return ApplicationSelectionOutcome.Unsupported;
        }

        return BuildSelection(BuildTrigger(member, ApplicationMatchMode.ExecutablePath));
    }

    /// <summary>Builds the generic all-path trigger for a group of members; refused when an
    /// exact path is required.</summary>
    public ApplicationSelectionOutcome ResolveGeneric(IReadOnlyList<ApplicationCandidate> members)
    {
        DismissDuplicateConflict();
        if (requiresExactPath)
        {
            HasUnsupportedSelection = true;
            return ApplicationSelectionOutcome.Unsupported;
        }

        // Precondition: members must be non-empty, otherwise members[0] throws.
        ApplicationCandidate representative = members.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.DisplayName)) ?? members[0];
        // The path and last known path are left blank and no AUMID is set, so the trigger matches
        // the executable name at any location.
        ApplicationAutomationTrigger generic = new()
        {
            MatchMode = ApplicationMatchMode.ExecutableName,
            ExecutableName = representative.Identity.ExecutableName,
            ExecutablePath = string.Empty,
            DisplayName = representative.DisplayName,
            LastKnownPath = string.Empty
        };

        ApplicationAutomationMatcher.NormalizeTrigger(generic);
        return BuildSelection(generic);
    }

    private ApplicationSelectionOutcome BuildSelection(ApplicationAutomationTrigger trigger)
    {
        // isDuplicate alone decides the outcome. When it is true, a Duplicate outcome is returned
        // even if findDuplicate finds no automation.
        if (!isDuplicate(trigger))
        {
            return ApplicationSelectionOutcome.Picked(trigger);
        }

        Automation? existing = findDuplicate(trigger);
        duplicateAutomation = existing;
        Raise(nameof(DuplicateAutomation));
        // The message is assigned before the flag, so anything reacting to HasDuplicateConflict
        // already sees the text.
        DuplicateMessage = AppLocalization.Localizer.Get(UiTextKeys.AutomationDuplicateTrigger);
        HasDuplicateConflict = true;
        return ApplicationSelectionOutcome.Duplicate(existing);
    }

    private static ApplicationAutomationTrigger BuildTrigger(ApplicationCandidate candidate, ApplicationMatchMode mode)
    {
        ApplicationAutomationTrigger trigger = new()
        {
            MatchMode = mode,
            ExecutableName = candidate.Identity.ExecutableName,
            ExecutablePath = candidate.Identity.ExecutablePath,
            DisplayName = candidate.DisplayName,
            LastKnownPath = candidate.Identity.ExecutablePath,
            ApplicationUserModelId = candidate.Identity.ApplicationUserModelId
        };

        ApplicationAutomationMatcher.NormalizeTrigger(trigger);
        return trigger;
    }

    /// <summary>
    /// Both sides are stripped, so the search "cafe" finds "Café" and the search "café" finds
    /// "Cafe".
    /// </summary>
    private static bool ContainsIgnoreDiacritics(string value, string term)
    {
        return RemoveDiacritics(value).Contains(RemoveDiacritics(term), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FormD splits a letter such as "é" into "e" plus a combining mark of category NonSpacingMark.
    /// Dropping those marks and recomposing turns "Café" into "Cafe".
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        string decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        foreach (char character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
