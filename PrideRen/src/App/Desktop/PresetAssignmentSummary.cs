/*
 * Sorts a preset's display-setting assignments into those restored when a rule ends, setting
 * families that stay applied, and assignments counted under HasIgnored, then turns family keys
 * into one localized list. Summarize makes a single pass that sets flags by assignment type and
 * returns an AssignmentSummary. FormatList takes that summary's StayAppliedFamilyKeys, localizes
 * each key through Localizer.Text and joins them into a sentence-style list.
 */
namespace App.Desktop;

using System.Collections.Generic;
using System.Linq;

internal static class PresetAssignmentSummary
{
    /// <summary>
    /// A null sequence is treated as empty. Assignment types not matched by any case set no flag
    /// and do not appear in the summary.
    /// </summary>
    public static AssignmentSummary Summarize(IEnumerable<PrideRen.Core.Models.PresetAssignment> assignments)
    {
        var hasRestorable = false;
        var hasStayApplied = false;
        var hasResolution = false;
        var hasRefresh = false;
        var hasScale = false;
        var hasPrimaryDisplay = false;
        var hasMonitorPower = false;
        foreach (var assignment in assignments ?? [])
        {
            switch (assignment)
            {
                case PrideRen.Core.Models.BrightnessAssignment:
                case PrideRen.Core.Models.InputAssignment:
                case PrideRen.Core.Models.HdrAssignment:
                case PrideRen.Core.Models.SaturationAssignment:
                    hasRestorable = true;
                    break;
                // The Code 0x10 pattern must stay above the general VcpContinuousAssignment case,
                // because switch cases match in order. Code 0x10 sets the flag that becomes
                // HasIgnored, while every other continuous code counts as restorable.
                case PrideRen.Core.Models.GammaAssignment:
                case PrideRen.Core.Models.VcpContinuousAssignment { Code: 0x10 }:
                    hasStayApplied = true;
                    break;
                case PrideRen.Core.Models.VcpContinuousAssignment:
                    hasRestorable = true;
                    break;
                case PrideRen.Core.Models.ResolutionAssignment:
                    hasResolution = true;
                    break;
                case PrideRen.Core.Models.RefreshAssignment:
                    hasRefresh = true;
                    break;
                case PrideRen.Core.Models.ScaleAssignment:
                    hasScale = true;
                    break;
                case PrideRen.Core.Models.PrimaryDisplayAssignment:
                    hasPrimaryDisplay = true;
                    break;
                case PrideRen.Core.Models.MonitorPowerAssignment:
                    hasMonitorPower = true;
                    break;
                case PrideRen.Core.Models.VcpDiscreteAssignment:
                case PrideRen.Core.Models.LegacyVcpAssignment:
                    hasStayApplied = true;
                    break;
            }
        }

        // Each family is added at most once, in a fixed order (resolution, refresh, scale, primary
        // display, monitor power), however many assignments of that type appear. Each key is a
        // nameof string that FormatList later passes to Localizer.Text.
        var stayAppliedFamilyKeys = new List<string>();
        if (hasResolution)
            stayAppliedFamilyKeys.Add(nameof(PrideRen.Core.Resources.Strings.CanResolution));
        if (hasRefresh)
            stayAppliedFamilyKeys.Add(nameof(PrideRen.Core.Resources.Strings.CanRefresh));
        if (hasScale)
            stayAppliedFamilyKeys.Add(nameof(PrideRen.Core.Resources.Strings.CanScale));
        if (hasPrimaryDisplay)
            stayAppliedFamilyKeys.Add(nameof(PrideRen.Core.Resources.Strings.CanMakePrimary));
        if (hasMonitorPower)
            stayAppliedFamilyKeys.Add(nameof(PrideRen.Core.Resources.Strings.IsMonitorPowerAssignment));

        // The local hasStayApplied is passed as HasIgnored. The record's own HasStayApplied is
        // derived from the family key list instead.
        return new AssignmentSummary(hasRestorable, stayAppliedFamilyKeys, hasStayApplied);
    }

    /// <summary>
    /// Zero keys give an empty string and one key gives its label alone. For three keys A, B and C,
    /// the result is A, then the list separator, then B, then the localized ListAnd text, then C.
    /// </summary>
    public static string FormatList(IReadOnlyList<string> stayAppliedFamilyKeys)
    {
        var labels = stayAppliedFamilyKeys.Select(Localizer.Text).ToArray();

        return labels.Length switch
        {
            0 => string.Empty,
            1 => labels[0],
            _ => string.Join(Localizer.Text(PrideRen.Core.Resources.Strings.ListSeparator), labels[..^1])
                 + Localizer.Text(PrideRen.Core.Resources.Strings.ListAnd) + labels[^1],
        };
    }

    /// <summary>
    /// HasStayApplied is computed from StayAppliedFamilyKeys, so it cannot disagree with the key
    /// list.
    /// </summary>
    public sealed record AssignmentSummary(
        bool HasRestorable,
        IReadOnlyList<string> StayAppliedFamilyKeys,
        bool HasIgnored)
    {
        public bool HasStayApplied => StayAppliedFamilyKeys.Count > 0;
    }
}
