/*
 * Summarize makes one pass over a preset's assignments and sets a flag for each kind it meets. It
 * then turns the stay-applied flags into a list of family label keys. JoinFamilyLabels translates
 * such a list and joins it into a single readable phrase.
 */
using PrideRen.Core.Models;

namespace Adapters;

/// <summary>
/// Classifies a preset's assignments into restorable, stay-applied and ignored ones.
/// </summary>
internal static class PresetSummarizer
{
    public sealed record PresetSummary(
        bool HasRestorable,
        IReadOnlyList<string> StayAppliedFamilyKeys,
        bool HasIgnored)
    {
        /// <summary>
        /// True when at least one family of settings stays applied.
        /// </summary>
        public bool HasStayApplied => StayAppliedFamilyKeys.Count > 0;
    }

    public static PresetSummary Summarize(IEnumerable<PresetAssignment> assignments)
    {
        var hasRestorable = false;
        var hasIgnored = false;
        var hasResolution = false;
        var hasRefresh = false;
        var hasScale = false;
        var hasPrimaryDisplay = false;
        var hasMonitorPower = false;
        // A null sequence counts as empty, which yields all-false flags and an empty stay-applied
        // list.
        foreach (var assignment in assignments ?? Array.Empty<PresetAssignment>())
        {
            // An assignment whose type matches no case changes no flag.
            switch (assignment)
            {
                case BrightnessAssignment:
                case InputAssignment:
                case HdrAssignment:
                case SaturationAssignment:
                    hasRestorable = true;
                    break;
                // This case must come before the general continuous-VCP case, because switch cases
                // are tried in order; moved after it, code 16 would be counted as restorable
                // instead of ignored.
                case VcpContinuousAssignment { Code: 16 }:
                    hasIgnored = true;
                    break;
                case VcpContinuousAssignment:
                    hasRestorable = true;
                    break;
                case ResolutionAssignment:
                    hasResolution = true;
                    break;
                case RefreshAssignment:
                    hasRefresh = true;
                    break;
                case ScaleAssignment:
                    hasScale = true;
                    break;
                case PrimaryDisplayAssignment:
                    hasPrimaryDisplay = true;
                    break;
                case MonitorPowerAssignment:
                    hasMonitorPower = true;
                    break;
                case VcpDiscreteAssignment or LegacyVcpAssignment:
                    hasIgnored = true;
                    break;
            }
        }

        // Keys are added in this fixed order whatever the input order. Repeated assignments of one
        // kind add only one key, since each kind is tracked by a boolean.
        var stayApplied = new List<string>();
        if (hasResolution)
        {
            stayApplied.Add(Strings.Family_Resolution);
        }

        if (hasRefresh)
        {
            stayApplied.Add(Strings.Family_RefreshRate);
        }

        if (hasScale)
        {
            stayApplied.Add(Strings.Family_ScaleLayout);
        }

        if (hasPrimaryDisplay)
        {
            stayApplied.Add(Strings.Family_PrimaryDisplay);
        }

        if (hasMonitorPower)
        {
            stayApplied.Add(Strings.Family_MonitorPower);
        }

        return new PresetSummary(
            hasRestorable,
            stayApplied,
            hasIgnored);
    }

    public static string JoinFamilyLabels(IReadOnlyList<string> items)
    {
        var labels = items.Select(Localizer.Translate).ToArray();
        // Labels are translated before joining. For example, three labels A, B, C give A, the
        // separator, B, the last separator, then C. Two labels are joined by the last separator
        // alone.
        return labels.Length switch
        {
            0 => string.Empty,
            1 => labels[0],
            _ => string.Join(Localizer.Translate(Strings.List_Separator), labels[..^1]) + Localizer.Translate(Strings.List_LastSeparator) + labels[^1],
        };
    }
}
