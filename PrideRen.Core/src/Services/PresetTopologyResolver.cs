/*
 * Plans the Windows display topology changes a preset needs. GetImplicitEnableCandidates lists
 * monitors that per-monitor settings or a single primary display refer to but no topology
 * assignment names. Resolve turns topology assignments plus any such implicit IDs into enable and
 * disable lists and an effective primary display, and records conflicts as Unsupported results
 * instead of throwing. It also returns a copy of the preset without its topology assignments.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed class PresetTopologyResolver
{
    public IReadOnlyList<string> GetImplicitEnableCandidates(Preset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // Every monitor named by any topology assignment, enabled or not, goes here, so a monitor
        // whose state the preset already fixes is never a candidate. IDs compare
        // case-insensitively throughout.
        var deterministicallyKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var knownInactive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in preset.Assignments?.OfType<WindowsTopologyAssignment>() ?? [])
        {
            if (assignment.Target is not DisplaysTarget target)
            {
                continue;
            }

            foreach (var monitorId in target.DisplayIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                deterministicallyKnown.Add(monitorId);
                if (!assignment.Enabled)
                {
                    knownInactive.Add(monitorId);
                }
            }
        }

        var candidates = new List<string>();
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in preset.Assignments ?? [])
        {
            // Only these kinds, plus a power assignment that turns the monitor on, count as
            // needing the monitor active; a power-off assignment gives no reason to enable it.
            var isMonitorFeature = assignment is InputAssignment or
                BrightnessAssignment or VcpContinuousAssignment or LegacyVcpAssignment or
                ScaleAssignment or ResolutionAssignment or RefreshAssignment or
                HdrAssignment or SaturationAssignment ||
                assignment is MonitorPowerAssignment { PowerOn: true };

            if (!isMonitorFeature)
            {
                // A primary assignment adds its monitor only when it names exactly one distinct
                // non-blank ID, since an ambiguous primary names no single monitor.
                if (assignment is PrimaryDisplayAssignment { Target: DisplaysTarget primaryTarget })
                {
                    var primaryMonitorIds = primaryTarget.DisplayIds
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    if (primaryMonitorIds.Length == 1)
                    {
                        AddCandidate(primaryMonitorIds[0], ref deterministicallyKnown, ref knownInactive, ref emitted, ref candidates);
                    }
                }
                continue;
            }

            if (assignment.Target is not DisplaysTarget target)
            {
                continue;
            }

            foreach (var monitorId in target.DisplayIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                AddCandidate(monitorId, ref deterministicallyKnown, ref knownInactive, ref emitted, ref candidates);
            }
        }
        // Example: topology disables B, brightness targets B and C, primary targets D, and input
        // targets c. The result is [C, D]: topology fixes B, and c repeats C.
        return candidates;
    }

    public PresetTopologyPlan Resolve(Preset preset, IEnumerable<string>? implicitEnableMonitorIds = null)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // desired keeps the first state seen per monitor, so each ID lands in at most one of the
        // two lists, in insertion order.
        var desired = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var toEnable = new List<string>();
        var toDisable = new List<string>();
        var unsupported = new List<MonitorOperationResult>();

        foreach (var topology in preset.Assignments?.OfType<WindowsTopologyAssignment>() ?? [])
        {
            if (topology.Target is not DisplaysTarget target)
            {
                unsupported.Add(new MonitorOperationResult("displays", MonitorOperationStatus.Unsupported, "Windows topology target is unsupported."));
                continue;
            }

            var monitorIds = target.DisplayIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (monitorIds.Length == 0)
            {
                unsupported.Add(new MonitorOperationResult("displays", MonitorOperationStatus.Unsupported, "Windows topology assignment has no targetable monitor IDs."));
                continue;
            }

            foreach (var monitorId in monitorIds)
            {
                // When a later topology assignment disagrees with an earlier one for the same
                // monitor, the earlier one wins and a per-monitor Unsupported result is added;
                // agreeing repeats are dropped silently. Example: enable A, then disable a, leaves
                // A in toEnable with one conflict entry for a.
                if (desired.TryGetValue(monitorId, out var previous) && previous != topology.Enabled)
                {
                    unsupported.Add(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, "Conflicting Windows topology assignments target this monitor."));
                    continue;
                }
                if (desired.ContainsKey(monitorId))
                {
                    continue;
                }

                desired[monitorId] = topology.Enabled;
                (topology.Enabled ? toEnable : toDisable).Add(monitorId);
            }
        }

        // Implicit IDs only fill gaps. An ID that topology already decides, even as a disable, or
        // that repeats in any letter case is ignored. The list from GetImplicitEnableCandidates
        // fits this parameter.
        foreach (var monitorId in implicitEnableMonitorIds ?? [])
        {
            if (string.IsNullOrWhiteSpace(monitorId) || desired.ContainsKey(monitorId))
            {
                continue;
            }
            desired[monitorId] = true;
            toEnable.Add(monitorId);
        }

        var primaryTargets = preset.Assignments?.OfType<PrimaryDisplayAssignment>().ToArray() ?? [];
        string? effectivePrimaryId = null;
        // Several primary assignments are flagged only when a topology change is planned;
        // otherwise they simply leave effectivePrimaryId null.
        if (toEnable.Count > 0 || toDisable.Count > 0)
        {
            if (primaryTargets.Length > 1)
            {
                unsupported.Add(new MonitorOperationResult("displays", MonitorOperationStatus.Unsupported, "Multiple primary-display assignments cannot be verified together with Windows topology changes."));
            }
        }

        // A lone primary assignment with exactly one ID sets effectivePrimaryId even when no
        // changes are planned; its malformed forms are reported only alongside planned changes.
        if (primaryTargets.Length == 1)
        {
            if (primaryTargets[0].Target is DisplaysTarget primary)
            {
                var primaryIds = primary.DisplayIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (primaryIds.Length == 1)
                {
                    effectivePrimaryId = primaryIds[0];
                }
                else if (toEnable.Count > 0 || toDisable.Count > 0)
                {
                    unsupported.Add(new MonitorOperationResult("displays", MonitorOperationStatus.Unsupported, "Exactly one primary display is required when Windows topology changes are planned."));
                }
            }
            else if (toEnable.Count > 0 || toDisable.Count > 0)
            {
                unsupported.Add(new MonitorOperationResult("displays", MonitorOperationStatus.Unsupported, "The primary display assignment must use display identifiers."));
            }
        }

        // A primary display that the plan would also disable is flagged.
        if (effectivePrimaryId is not null && toDisable.Contains(effectivePrimaryId, StringComparer.OrdinalIgnoreCase))
        {
            unsupported.Add(new MonitorOperationResult(effectivePrimaryId, MonitorOperationStatus.Unsupported, "The effective primary display cannot be enabled by the requested Windows topology."));
        }

        // The topology assignments are expressed by toEnable and toDisable, so the returned preset
        // carries only the others, each passed through DeepClone.
        var nonTopologyAssignments = (preset.Assignments ?? [])
            .Where(assignment => assignment is not WindowsTopologyAssignment)
            .Select(assignment => assignment.DeepClone())
            .ToList();
        // Id, Name, Order and Color carry over unchanged; null Assignments becomes an empty list.
        return new PresetTopologyPlan(new Preset { Id = preset.Id, Name = preset.Name, Order = preset.Order, Color = preset.Color, Assignments = nonTopologyAssignments }, toEnable, toDisable, effectivePrimaryId, unsupported);
    }

    private static void AddCandidate(string monitorId, ref HashSet<string> deterministicallyKnown, ref HashSet<string> knownInactive, ref HashSet<string> emitted, ref List<string> candidates)
    {
        // emitted.Add tests and records in one step, so only the first occurrence of each new ID
        // is appended.
        if (deterministicallyKnown.Contains(monitorId) || knownInactive.Contains(monitorId) || !emitted.Add(monitorId))
        {
            return;
        }
        candidates.Add(monitorId);
    }
}
