/*
 * Turns a preset's assignments into a flat list of per-display setting writes plus issues, using
 * the currently connected monitors to expand All Connected targets. Resolve sorts assignments by
 * apply order, sends each through a target resolver that yields machine keys, and then either
 * TryCreateWrite builds one write per key or AddIssue records a problem. Every outcome, write or
 * issue, is also appended to a shared entries list, so callers can see results per assignment in
 * processing order. Primary-display assignments take a separate path that demands exactly one
 * display across the whole preset.
 */
using PrideRen.Core.Models;
namespace PrideRen.Core.Services;
public sealed class PresetKeyResolver
{
    /// <summary>Reference of the preset-level issue raised when several displays are made primary.</summary>
    internal const string EmptyPrimaryDisplayMonitorId = "Macro / PrimaryDisplay";

    /// <summary>
    /// Pairs an assignment with its position in the preset's original list, because sorting by
    /// apply order would otherwise lose that position.
    /// </summary>
    private sealed record DecomposedAssignment(PresetAssignment Assignment, int VisualIndex);
    /// <summary>
    /// A non-null Issue means resolution failed, and in every such case here MachineKeys is empty.
    /// </summary>
    private sealed record ResolvedMachineKeys(IReadOnlyList<string> MachineKeys, PresetIssueValue? Issue = null);
    private sealed record PresetIssueValue(string Reference, MonitorOperationStatus Status, string Reason);
    public PresetResolutionResult Resolve(Preset preset, IReadOnlyList<MonitorSnapshot> availableMonitors)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(availableMonitors);
        // OrderBy and ThenBy form a stable sort with ApplyOrder first and original position
        // breaking ties. For example, ApplyOrder values 2, 1, 1 at positions 0, 1, 2 are processed
        // as positions 1, 2, 0. A null Assignments list yields an empty result.
        var decomposed = (preset.Assignments ?? [])
            .Select((assignment, visualIndex) => new DecomposedAssignment(assignment, visualIndex))
            .OrderBy(x => x.Assignment.ApplyOrder)
            .ThenBy(x => x.VisualIndex)
            .ToArray();
        var issues = new List<PresetResolutionIssue>();
        var entries = new List<PresetResolutionEntry>();
        var writes = new List<ResolvedPresetWrite>();
        // These are gathered up front so that the first primary-display assignment reached can
        // tell whether others exist later in the list.
        var primaryDisplayAssignments = decomposed
            .Where(x => x.Assignment is PrimaryDisplayAssignment)
            .ToArray();
        var emittedPrimaryDisplay = false;
        foreach (var item in decomposed)
        {
            // Topology assignments produce no write, no issue and no entry here.
            if (item.Assignment is WindowsTopologyAssignment)
            {
                continue;
            }
            if (item.Assignment is PrimaryDisplayAssignment)
            {
                // Only the first primary-display assignment in processing order is handled, and
                // later ones add nothing. When several exist, one issue stands for all of them,
                // tagged with the first one's visual index and no assignment.
                if (emittedPrimaryDisplay)
                {
                    continue;
                }
                emittedPrimaryDisplay = true;
                if (primaryDisplayAssignments.Length > 1)
                {
                    AddIssue(
                        new PresetIssueValue("Macro / PrimaryDisplay", MonitorOperationStatus.Unsupported, "PrimaryDisplay supports exactly one selected display component."),
                        assignment: null,
                        visualIndex: primaryDisplayAssignments[0].VisualIndex,
                        isSuppressed: false,
                        issues: issues,
                        entries: entries);
                    continue;
                }
                var primaryAssignment = (PrimaryDisplayAssignment)item.Assignment;
                var primaryMachineKey = ResolveTarget(primaryAssignment);
                if (primaryMachineKey.Issue is not null)
                {
                    AddIssue(primaryMachineKey.Issue, primaryAssignment, item.VisualIndex, isSuppressed: false, issues, entries);
                    continue;
                }
                // Indexing cannot fail, because the primary resolver returns a key only when
                // exactly one id survives. The display id serves as both the written value and the
                // machine key.
                var action = primaryMachineKey.MachineKeys[0];
                var primaryWrite = new ResolvedPresetWrite(
                    WriteKey.PrimaryDisplay,
                    action,
                    primaryAssignment,
                    item.VisualIndex,
                    action);
                writes.Add(primaryWrite);
                entries.Add(new PresetResolutionEntry(primaryAssignment, item.VisualIndex, primaryWrite, Issue: null, IsSuppressed: false));
                continue;
            }
            var assignment = item.Assignment;
            // A target that resolves to no keys, such as All Connected with every monitor
            // excepted, falls through both loops and leaves no entry for this assignment.
            var machineKey = ResolveTarget(assignment.Target, availableMonitors);
            if (machineKey.Issue is not null)
            {
                AddIssue(machineKey.Issue, assignment, item.VisualIndex, isSuppressed: false, issues, entries);
                continue;
            }
            // Discrete VCP assignments are never written. Each resolved display gets its own
            // suppressed issue, and IsSuppressed lets callers tell these apart from resolution
            // failures.
            if (assignment is VcpDiscreteAssignment discrete)
            {
                foreach (var key in machineKey.MachineKeys)
                {
                    AddIssue(
                        new PresetIssueValue(
                            key,
                            MonitorOperationStatus.Unsupported,
                            $"VCP 0x{discrete.Code:X2} is a safety-forbidden discrete command and was suppressed."),
                        assignment,
                        item.VisualIndex,
                        isSuppressed: true,
                        issues,
                        entries);
                }
                continue;
            }
            foreach (var key in machineKey.MachineKeys)
            {
                // Success depends only on the assignment's type, not on the key, so a failure on
                // the first key would repeat for every key. The break records one issue instead of
                // one per display.
                if (!TryCreateWrite(assignment, key, out var write))
                {
                    AddIssue(
                        new PresetIssueValue("Macro / PrimaryDisplay", MonitorOperationStatus.Unsupported, "This assignment is not yet supported by the Windows resolver."),
                        assignment,
                        item.VisualIndex,
                        isSuppressed: false,
                        issues,
                        entries);
                    break;
                }
                // TryCreateWrite leaves VisualIndex at -1, and it is set here to the assignment's
                // original position.
                write = write! with { VisualIndex = item.VisualIndex };
                writes.Add(write);
                entries.Add(new PresetResolutionEntry(assignment, item.VisualIndex, write, Issue: null, IsSuppressed: false));
            }
        }
        return new PresetResolutionResult(writes, issues, entries);
    }
    /// <summary>
    /// Maps each supported assignment type to a WriteKey (machine key, setting kind, and VCP code
    /// where relevant) and to the value to write, boxed as object.
    /// </summary>
    private static bool TryCreateWrite(PresetAssignment assignment, string machineKey, out ResolvedPresetWrite? write)
    {
        (WriteKey? key, object? value) = assignment switch
        {
            InputAssignment input => (new WriteKey(machineKey, SettingKind.Input), (object?)input.Input),
            BrightnessAssignment brightness => (new WriteKey(machineKey, SettingKind.Brightness), brightness.Percentage),
            VcpContinuousAssignment continuous => (new WriteKey(machineKey, SettingKind.Vcp, continuous.Code), continuous.Percentage),
            LegacyVcpAssignment legacy => (new WriteKey(machineKey, SettingKind.Vcp, legacy.Code), legacy.Value),
            ScaleAssignment scale => (new WriteKey(machineKey, SettingKind.Scale), scale.Percentage),
            ResolutionAssignment resolution => (new WriteKey(machineKey, SettingKind.Resolution), resolution.Resolution),
            RefreshAssignment refresh => (new WriteKey(machineKey, SettingKind.RefreshRate), refresh.Hertz),
            HdrAssignment hdr => (new WriteKey(machineKey, SettingKind.Hdr), hdr.Enabled),
            SaturationAssignment saturation => (new WriteKey(machineKey, SettingKind.Saturation), saturation.Percentage),
            GammaAssignment gamma => (new WriteKey(machineKey, SettingKind.SoftwareGamma), gamma.Factor),
            MonitorPowerAssignment power => (new WriteKey(machineKey, SettingKind.Power), power.PowerOn),
            _ => (null, null)
        };
        // Every matched arm builds a non-null key, so only the discard arm reaches false. A
        // matched arm whose value is null still succeeds.
        if (key is null && value is null)
        {
            write = null;
            return false;
        }
        write = new ResolvedPresetWrite(key!, value, assignment, -1, machineKey);
        return true;
    }
    private static ResolvedMachineKeys ResolveTarget(
        DisplayTarget target,
        IReadOnlyList<MonitorSnapshot> availableMonitors)
    {
        switch (target)
        {
            case DisplaysTarget selected:
            {
                // Blank ids are dropped and duplicates are removed ignoring case, keeping the
                // first spelling. For example, ["A", " ", "a", "B"] becomes ["A", "B"].
                var keys = selected.DisplayIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return new ResolvedMachineKeys(keys);
            }
            case AllConnectedTarget allConnected:
            {
                // Monitors whose stable id appears in Except are excluded, compared ignoring case.
                // For example, monitors ["A", "B", "C"] with Except ["b"] give ["A", "C"]. Unlike
                // the Displays case, these ids are not filtered for blanks or duplicates.
                var keys = availableMonitors
                    .Select(m => m.Identity.StableId)
                    .Where(id => !allConnected.Except.Contains(id, StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                return new ResolvedMachineKeys(keys);
            }
            case GroupTarget group:
                // Group targets always fail, with an issue whose reference carries the group id.
                return new ResolvedMachineKeys(Array.Empty<string>(), new PresetIssueValue(
                    "Group:" + group.GroupId,
                    MonitorOperationStatus.Unsupported,
                    "Deprecated Group displays must be migrated into an explicit Displays selection before application."));
            default:
                {
                    return new ResolvedMachineKeys(
                        Array.Empty<string>(),
                        new PresetIssueValue(
                            "Macro / PrimaryDisplay",
                            MonitorOperationStatus.Unsupported,
                            "Only selected Displays or All Connected can be routed by the current resolver."));
                }
        }
    }
    /// <summary>
    /// Primary display accepts only a Displays target that holds exactly one id after the same
    /// blank and case-insensitive duplicate filtering. ["X", "x"] passes as ["X"], while zero ids
    /// or two distinct ids fail.
    /// </summary>
    private static ResolvedMachineKeys ResolveTarget(PrimaryDisplayAssignment assignment)
    {
        if (assignment.Target is not DisplaysTarget selected)
            return new ResolvedMachineKeys(
                Array.Empty<string>(),
                new PresetIssueValue(
                    "Macro / PrimaryDisplay",
                    MonitorOperationStatus.Unsupported,
                    "PrimaryDisplay requires exactly one selected display."));
        var ids = selected.DisplayIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (ids.Length != 1)
            return new ResolvedMachineKeys(
                Array.Empty<string>(),
                new PresetIssueValue(
                    "Macro / PrimaryDisplay",
                    MonitorOperationStatus.Unsupported,
                    "PrimaryDisplay requires exactly one selected display."));
        return new ResolvedMachineKeys(ids);
    }
    private static void AddIssue(
        PresetIssueValue issue,
        PresetAssignment? assignment,
        int visualIndex,
        bool isSuppressed,
        List<PresetResolutionIssue> issues,
        List<PresetResolutionEntry> entries)
    {
        // Each issue goes to both lists: to issues for a flat report, and to entries with no
        // write, so entries stay aligned with the order in which assignments were processed.
        var presetIssue = new PresetResolutionIssue(
            issue.Reference,
            issue.Status,
            issue.Reason,
            assignment,
            visualIndex);
        issues.Add(presetIssue);
        entries.Add(new PresetResolutionEntry(
            assignment,
            visualIndex,
            Write: null,
            Issue: presetIssue,
            IsSuppressed: isSuppressed));
    }
}
