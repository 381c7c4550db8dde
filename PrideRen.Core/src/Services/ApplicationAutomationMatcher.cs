/*
 * Normalizes executable names and paths and decides whether an application trigger matches a
 * candidate process. Names reduce to a lowercase file name, and paths must be fully qualified and
 * are expanded with Path.GetFullPath. Malformed input becomes an empty string instead of throwing.
 * GetMatchSpecificity compares the trigger field chosen by MatchMode with the candidate's, and
 * SelectBestMatch and the duplicate checks are built on it. An empty normalized value never
 * matches or duplicates anything.
 */
namespace PrideRen.Core.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using PrideRen.Core.Models;

public static class ApplicationAutomationMatcher
{
    /// <summary>
    /// Lookups compare case-insensitively and pass through NormalizeExecutableName first, so a full
    /// path and a bare name hit the same entry.
    /// </summary>
    private static readonly HashSet<string> SharedWindowHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        AppStrings.SharedWindowHost1(),
        AppStrings.SharedWindowHost2(),
        AppStrings.SharedWindowHost3(),
        AppStrings.SharedWindowHost4(),
        AppStrings.SharedWindowHost5(),
        AppStrings.SharedWindowHost6()
    };

    /// <summary>
    /// Keeps only the file-name part, lowercased. Example: `  "C:\Apps\Foo.EXE" ` is unquoted to
    /// C:\Apps\Foo.EXE, reduced to Foo.EXE, and returned as foo.exe. Null, blank, or a path ending
    /// in a separator yields empty.
    /// </summary>
    public static string NormalizeExecutableName(string value)
    {
        string unquoted = Unquote(value);
        if (unquoted.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            string fileName = Path.GetFileName(unquoted).Trim();
            return fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? string.Empty
                : fileName.ToLowerInvariant();
        }
        catch (Exception ex) when (IsPathException(ex))
        {
            // Path APIs that reject the input are treated the same as an unusable name.
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike the name form, the result keeps its original casing. Relative inputs such as foo.exe
    /// or C:foo.exe are rejected. GetFullPath resolves dot segments, so C:\a\..\b\x.exe becomes
    /// C:\b\x.exe.
    /// </summary>
    public static string NormalizeExecutablePath(string value)
    {
        string unquoted = Unquote(value);
        if (unquoted.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            if (unquoted.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(unquoted))
            {
                return string.Empty;
            }

            // Runs only after the fully-qualified check, so the result never depends on the
            // current directory.
            string fullPath = Path.GetFullPath(unquoted);
            string fileName = Path.GetFileName(fullPath);
            return fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? string.Empty
                : fullPath;
        }
        catch (Exception ex) when (IsPathException(ex))
        {
            return string.Empty;
        }
    }

    public static bool IsSharedWindowHost(string executableNameOrPath)
    {
        return SharedWindowHosts.Contains(NormalizeExecutableName(executableNameOrPath));
    }

    /// <summary>
    /// Rewrites the trigger in place. A field that fails normalization is cleared to empty rather
    /// than left in its raw form, and a null DisplayName becomes empty.
    /// </summary>
    public static void NormalizeTrigger(ApplicationAutomationTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        trigger.ExecutableName = NormalizeExecutableName(trigger.ExecutableName);
        trigger.ExecutablePath = NormalizeExecutablePath(trigger.ExecutablePath);
        trigger.DisplayName = (trigger.DisplayName ?? string.Empty).Trim();
        trigger.LastKnownPath = NormalizeExecutablePath(trigger.LastKnownPath);
        trigger.ApplicationUserModelId = WindowPlacementApplicationIdentity.NormalizeAumid(trigger.ApplicationUserModelId);
    }

    public static bool IsMatch(ApplicationAutomationTrigger trigger, string candidateExecutableName, string candidateExecutablePath)
    {
        return GetMatchSpecificity(trigger, candidateExecutableName, candidateExecutablePath) != ApplicationMatchSpecificity.NoMatch;
    }

    /// <summary>
    /// Only the field selected by MatchMode is compared, and the other field is ignored. Both sides
    /// must normalize to non-empty values, and any unrecognized mode returns NoMatch.
    /// </summary>
    public static ApplicationMatchSpecificity GetMatchSpecificity(ApplicationAutomationTrigger trigger, string candidateExecutableName, string candidateExecutablePath)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        switch (trigger.MatchMode)
        {
            case ApplicationMatchMode.ExecutableName:
                string triggerName = NormalizeExecutableName(trigger.ExecutableName);
                string candidateName = NormalizeExecutableName(candidateExecutableName);
                if (triggerName.Length <= 0 || candidateName.Length <= 0 || !string.Equals(triggerName, candidateName, StringComparison.OrdinalIgnoreCase))
                {
                    return ApplicationMatchSpecificity.NoMatch;
                }

                return ApplicationMatchSpecificity.ExecutableName;

            case ApplicationMatchMode.ExecutablePath:
                string triggerPath = NormalizeExecutablePath(trigger.ExecutablePath);
                string candidatePath = NormalizeExecutablePath(candidateExecutablePath);
                if (triggerPath.Length <= 0 || candidatePath.Length <= 0 || !string.Equals(triggerPath, candidatePath, StringComparison.OrdinalIgnoreCase))
                {
                    return ApplicationMatchSpecificity.NoMatch;
                }

                return ApplicationMatchSpecificity.ExecutablePath;

            default:
                return ApplicationMatchSpecificity.NoMatch;
        }
    }

    /// <summary>
    /// Skips null and disabled automations, and those whose trigger is not an
    /// ApplicationAutomationTrigger. Returns null when nothing matches or the sequence is null.
    /// </summary>
    public static Automation SelectBestMatch(IEnumerable<Automation> automations, string candidateExecutableName, string candidateExecutablePath)
    {
        Automation best = null;
        ApplicationMatchSpecificity bestSpecificity = ApplicationMatchSpecificity.NoMatch;
        foreach (Automation automation in automations ?? Array.Empty<Automation>())
        {
            if (automation == null || !automation.IsEnabled)
            {
                continue;
            }

            if (automation.Trigger is not ApplicationAutomationTrigger trigger)
            {
                continue;
            }

            ApplicationMatchSpecificity specificity = GetMatchSpecificity(trigger, candidateExecutableName, candidateExecutablePath);
            // The >= means that among equal specificities the later automation wins. Ranking
            // follows the numeric order of the ApplicationMatchSpecificity values.
            if (specificity != ApplicationMatchSpecificity.NoMatch && specificity >= bestSpecificity)
            {
                best = automation;
                bestSpecificity = specificity;
            }
        }

        return best;
    }

    /// <summary>
    /// Triggers with different modes are never duplicates, even when they name the same executable.
    /// </summary>
    public static bool AreStrictDuplicates(ApplicationAutomationTrigger first, ApplicationAutomationTrigger second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        if (first.MatchMode != second.MatchMode)
        {
            return false;
        }

        string firstKey = GetMatchKey(first);
        string secondKey = GetMatchKey(second);
        return firstKey.Length > 0 && secondKey.Length > 0 && string.Equals(firstKey, secondKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The automation whose Id equals excludeAutomationId is skipped, so an existing automation is
    /// not reported as a duplicate of itself.
    /// </summary>
    public static bool HasStrictDuplicate(IEnumerable<Automation> automations, ApplicationAutomationTrigger candidate, Guid? excludeAutomationId = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A candidate with no usable key cannot duplicate anything, so the scan is skipped.
        if (GetMatchKey(candidate).Length == 0)
        {
            return false;
        }

        return (automations ?? Array.Empty<Automation>()).Any(automation =>
            automation != null
            && automation.Id != excludeAutomationId
            && automation.Trigger is ApplicationAutomationTrigger trigger
            && AreStrictDuplicates(trigger, candidate));
    }

    /// <summary>
    /// Produces the normalized value that GetMatchSpecificity would compare for this mode, or empty
    /// for unknown modes.
    /// </summary>
    private static string GetMatchKey(ApplicationAutomationTrigger trigger)
    {
        return trigger.MatchMode switch
        {
            ApplicationMatchMode.ExecutableName => NormalizeExecutableName(trigger.ExecutableName),
            ApplicationMatchMode.ExecutablePath => NormalizeExecutablePath(trigger.ExecutablePath),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Removes one pair of surrounding double quotes and then trims again. Example: `" a.exe "`
    /// becomes a.exe. A lone `"` has length 1 and is returned unchanged.
    /// </summary>
    private static string Unquote(string value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            trimmed = trimmed[1..^1].Trim();
        }

        return trimmed;
    }

    /// <summary>
    /// Used as an exception filter, so only these path-related failures become empty results and
    /// any other exception propagates.
    /// </summary>
    private static bool IsPathException(Exception ex)
    {
        return ex is ArgumentException
            or NotSupportedException
            or PathTooLongException
            or IOException
            or SecurityException;
    }
}
