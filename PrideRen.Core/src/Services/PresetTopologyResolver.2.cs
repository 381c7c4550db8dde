/*
 * Turns a preset into a plan. Topology assignments become deduplicated enable and disable lists of
 * display IDs, and one primary display ID is picked out when exactly one is named. Every
 * inconsistency is collected as an Unsupported result rather than thrown. The other assignments
 * are copied into a new preset for the later runtime step. Nothing is applied here; all output
 * goes into the returned PresetTopologyPlan.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Splits a preset into the bounded Windows topology step and the subsequent profile runtime reconciliation.
/// </summary>
public sealed class PresetTopologyResolver
{
    public PresetTopologyPlan Resolve(Preset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // Records the first Enabled value seen for each display ID, compared ignoring case, so
        // later assignments can be checked against it.
        var topologyById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var enableIds = new List<string>();
        var disableIds = new List<string>();
        // Problems are gathered here instead of stopping at the first one, so the caller sees all
        // of them in the plan.
        var blockingResults = new List<MonitorOperationResult>();

        foreach (var assignment in (preset.Assignments ?? [])
                     .OfType<WindowsTopologyAssignment>())
        {
            // An assignment whose target is not a display list names no displays, so it is
            // reported against the preset-level ID and skipped.
            if (assignment.Target is not DisplaysTarget monitor)
            {
                blockingResults.Add(new MonitorOperationResult(
                    Constants.PresetTopologyMonitorId,
                    MonitorOperationStatus.Unsupported,
                    Constants.PresetTopologyInvalidMessage));
                continue;
            }

            // Blank IDs are dropped and repeats that differ only in case collapse, so ["d1", "D1",
            // " "] yields just ["d1"].
            var monitorIds = monitor.DisplayIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (monitorIds.Length == 0)
            {
                blockingResults.Add(new MonitorOperationResult(
                    Constants.PresetTopologyMonitorId,
                    MonitorOperationStatus.Unsupported,
                    Constants.PresetTopologyInvalidTargetMessage));
                continue;
            }

            foreach (var monitorId in monitorIds)
            {
                // The first assignment wins. If "D2" was enabled earlier and a later assignment
                // disables "d2", a conflict result is added for "d2" and the lists keep "D2" as
                // enabled.
                if (topologyById.TryGetValue(monitorId, out var existingEnabled)
                    && existingEnabled != assignment.Enabled)
                {
                    blockingResults.Add(new MonitorOperationResult(
                        monitorId,
                        MonitorOperationStatus.Unsupported,
                        Constants.PresetTopologyConflictMessage));
                    continue;
                }

                // A display set to the same state twice is already in its list, so it is not added
                // again.
                if (topologyById.ContainsKey(monitorId))
                {
                    continue;
                }

                topologyById[monitorId] = assignment.Enabled;
                (assignment.Enabled ? enableIds : disableIds).Add(monitorId);
            }
        }

        var primaryAssignments = (preset.Assignments ?? [])
            .OfType<PrimaryDisplayAssignment>()
            .ToArray();
        string? primaryDisplayId = null;

        // More than one primary assignment blocks the plan only when the preset also changes
        // topology.
        if (enableIds.Count > 0 || disableIds.Count > 0)
        {
            if (primaryAssignments.Length > 1)
            {
                blockingResults.Add(new MonitorOperationResult(
                    Constants.PresetTopologyMonitorId,
                    MonitorOperationStatus.Unsupported,
                    Constants.PresetTopologyPrimaryConflictMessage));
            }
        }

        if (primaryAssignments.Length == 1
            && primaryAssignments[0].Target is DisplaysTarget primaryTarget)
        {
            var primaryIds = primaryTarget.DisplayIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // A single distinct ID is taken as primary even when no topology changes are made.
            // Several IDs, or none, block the plan only when topology changes.
            if (primaryIds.Length == 1)
            {
                primaryDisplayId = primaryIds[0];
            }
            else if (enableIds.Count > 0 || disableIds.Count > 0)
            {
                blockingResults.Add(new MonitorOperationResult(
                    Constants.PresetTopologyMonitorId,
                    MonitorOperationStatus.Unsupported,
                    Constants.PresetTopologyPrimaryTopologyMessage));
            }
        }
        else if (enableIds.Count > 0 || disableIds.Count > 0)
        {
            // Reached when the single primary assignment's target is not a display list. With no
            // primary assignment at all, nothing is reported.
            if (primaryAssignments.Length == 1)
            {
                blockingResults.Add(new MonitorOperationResult(
                    Constants.PresetTopologyMonitorId,
                    MonitorOperationStatus.Unsupported,
                    Constants.PresetTopologyPrimaryRequiredMessage));
            }
        }

        // The chosen primary must not be one of the displays being turned off. The check ignores
        // case, matching how the lists were built.
        if (primaryDisplayId is not null && disableIds.Contains(primaryDisplayId, StringComparer.OrdinalIgnoreCase))
        {
            blockingResults.Add(new MonitorOperationResult(
                primaryDisplayId,
                MonitorOperationStatus.Unsupported,
                Constants.PresetTopologyPrimaryDisabledMessage));
        }

        // Topology assignments are left out because the plan carries them as ID lists. The
        // remaining assignments pass through DeepClone rather than being shared with the input
        // preset.
        var runtimePreset = new Preset
        {
            Id = preset.Id,
            Name = preset.Name,
            Order = preset.Order,
            Color = preset.Color,
            Assignments = (preset.Assignments ?? [])
                .Where(assignment => assignment is not WindowsTopologyAssignment)
                .Select(assignment => assignment.DeepClone())
                .ToList()
        };

        return new PresetTopologyPlan(
            runtimePreset,
            enableIds,
            disableIds,
            primaryDisplayId,
            blockingResults);
    }
}
