/*
 * Takes the last desired refresh rate and the last desired resolution per monitor from a preset
 * and reports combinations the monitor cannot run. The result maps each monitor ID to a label.
 * Monitors missing either value, missing from the available snapshots, or targeting a resolution
 * not in their available list are not reported.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Finds preset resolution and refresh-rate combinations that the target monitor does not support.
/// </summary>
public static class PresetDisplayModeValidation
{
    public static IReadOnlyDictionary<string, string> FindRejectedCombinedModes(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> available)
    {
        // When several refresh entries target one monitor, the last one wins, and monitor IDs are
        // compared ignoring case.
        var hzByMonitor = resolution.EntriesFor<RefreshAssignment>()
            .Where(entry => entry.Write?.DesiredValue is double)
            .GroupBy(entry => entry.Write!.MonitorId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (double)group.Last().Write!.DesiredValue!, StringComparer.OrdinalIgnoreCase);

        var resolutionByMonitor = resolution.EntriesFor<ResolutionAssignment>()
            .Where(entry => entry.Write?.DesiredValue is ScreenResolution)
            .GroupBy(entry => entry.Write!.MonitorId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (ScreenResolution)group.Last().Write!.DesiredValue!,
                StringComparer.OrdinalIgnoreCase);

        var rejected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (monitorId, targetResolution) in resolutionByMonitor)
        {
            if (!hzByMonitor.TryGetValue(monitorId, out var hertz) ||
                !available.TryGetValue(monitorId, out var monitor) ||
                monitor.Resolution is null ||
                !monitor.Resolution.AvailableResolutions.Contains(targetResolution)) continue;

            if (SupportsRefreshRate(monitor, targetResolution, hertz)) continue;

            // The label rounds the rate, so 59.94 appears as "60Hz".
            rejected[monitorId] = $"{targetResolution.Width}×{targetResolution.Height}@{(int)Math.Round(hertz)}Hz";
        }

        return rejected;
    }

    public static bool SupportsRefreshRate(MonitorSnapshot monitor, ScreenResolution resolution, double hertz)
    {
        // The display-mode catalog, when present, decides on its own.
        if (monitor.DisplayModes is not null) return monitor.DisplayModes.Supports(resolution, hertz);

        // Without a display-mode catalog, only the refresh rates of the current resolution can be checked.
        if (monitor.Resolution?.Current != resolution || monitor.RefreshRates is null) return false;
        // Both sides are rounded, so a requested 59.94 matches an available 60.
        var rounded = (int)Math.Round(hertz);
        return monitor.RefreshRates.AvailableHertz.Any(value => (int)Math.Round(value) == rounded);
    }
}
