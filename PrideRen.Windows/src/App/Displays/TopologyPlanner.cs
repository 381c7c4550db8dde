/*
 * Plans Windows display topology changes from a captured DisplayConfiguration and a list of saved
 * MonitorProfile records, without applying anything itself. BuildDisplayGroups folds the
 * snapshot's paths into one DisplayGroup per DisplayKey, and each profile is matched to a group by
 * comparing normalized device interface paths. BuildTopologyInventory reports every profile's
 * state from those matches. ApplyMutation sends a request to DisableMonitors or EnableMonitors,
 * which return a TopologyOutcome holding the chosen paths and modes, or a failure listing
 * per-monitor results. Both planners use the same steps: resolve and validate IDs, pick paths,
 * then settle modes or clone groups and the primary display.
 */
using App.Strings;
using Brightness.Backends;
using PrideRen.Core.Models;

namespace App.Displays;

internal static class TopologyPlanner
{
    /// <summary>
    /// Pairs every snapshot path with its index and the enumerator's target record. Paths with no
    /// record or a blank monitor device path are dropped. The group takes its device path and
    /// friendly name from its first row, is active if any of its paths is active, and is available
    /// if any path is active or has an available target.
    /// </summary>
    internal static IReadOnlyList<DisplayGroup> BuildDisplayGroups(DisplayConfiguration snapshot, IDeviceEnumerator devices)
    {
        var rows =
            (from location in snapshot.Paths.Select((path, index) => (Path: path, Index: index, Record: devices.GetTargetName(path)))
             where location.Record.HasValue && !string.IsNullOrWhiteSpace(location.Record.Value.MonitorDevicePath)
             select location).ToArray();
        return rows
            .GroupBy(row => DisplayKey.FromPath(row.Path))
            .Select(group =>
            {
                var first = group.First();
                return new DisplayGroup(
                    group.Key,
                    first.Record!.Value.MonitorDevicePath,
                    first.Record.Value.MonitorFriendlyDeviceName,
                    group.Select(row => row.Index).ToArray(),
                    group.Any(row => row.Path.IsActive),
                    group.Any(row => row.Path.IsActive || row.Path.TargetInfo.TargetAvailable));
            })
            .ToArray();
    }

    /// <summary>
    /// A profile counts as ambiguous when another profile stores the same normalized path, or when
    /// several groups match it. Otherwise it takes its single matching group, or none. A blank
    /// stored path never counts as ambiguous and ends up Unavailable. Unlike ResolveMonitors,
    /// duplicate StableIds are not checked here.
    /// </summary>
    internal static WindowsDisplayTopologyInventory BuildTopologyInventory(DisplayConfiguration snapshot, IDeviceEnumerator devices, IReadOnlyList<MonitorProfile> profiles)
    {
        var groups = BuildDisplayGroups(snapshot, devices);
        var duplicatePaths = profiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.LastKnownDisplayPath))
            .GroupBy(profile => NormalizePath(profile.LastKnownDisplayPath), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = new List<WindowsDisplayTopologyTarget>();
        foreach (var profile in profiles)
        {
            var path = NormalizePath(profile.LastKnownDisplayPath);
            var candidates = string.IsNullOrEmpty(path)
                ? Array.Empty<DisplayGroup>()
                : groups.Where(display => string.Equals(NormalizePath(display.DeviceInterfacePath), path, StringComparison.OrdinalIgnoreCase)).ToArray();
            var duplicatePath = !string.IsNullOrEmpty(path) && (duplicatePaths.Contains(path) || candidates.Length > 1);
            var targetState = candidates.Length == 1 && !duplicatePath ? candidates[0] : null;
            var availability = duplicatePath
                ? WindowsDisplayTopologyAvailability.Ambiguous
                : targetState is null || !targetState.IsAvailable
                    ? WindowsDisplayTopologyAvailability.Unavailable
                    : targetState.IsActive
                        ? WindowsDisplayTopologyAvailability.Active
                        : WindowsDisplayTopologyAvailability.InactiveAvailable;
            // The profile is primary only if one of its group's active paths has its source mode
            // placed at the desktop origin.
            var isPrimary = targetState is not null && targetState.PathIndices.Any(index => snapshot.Paths[index].IsActive && IsPrimaryAtOrigin(snapshot.Paths[index], snapshot.Modes));
            targets.Add(new WindowsDisplayTopologyTarget(
                profile.StableId,
                profile.CustomName ?? profile.LastKnownFriendlyName ?? targetState?.FriendlyName ?? profile.StableId,
                profile.LastKnownDisplayPath ?? string.Empty,
                targetState?.IsActive ?? false,
                isPrimary,
                availability));
        }
        return new WindowsDisplayTopologyInventory(targets);
    }

    /// <summary>
    /// If no enable ID is non-blank, the request is treated as disable-only. Any real enable ID
    /// sends the whole request, disables included, to EnableMonitors.
    /// </summary>
    internal static TopologyOutcome ApplyMutation(DisplayConfiguration snapshot, IDeviceEnumerator devices, IReadOnlyList<MonitorProfile> profiles, WindowsDisplayTopologyMutation mutation)
    {
        return !mutation.EnableMonitorIds.Any(id => !string.IsNullOrWhiteSpace(id))
            ? DisableMonitors(snapshot, devices, profiles, mutation)
            : EnableMonitors(snapshot, devices, profiles, mutation);
    }

    /// <summary>
    /// Builds a topology that keeps every currently active path except those of the monitors being
    /// disabled, compacts the mode table to match, and sets the primary source.
    /// </summary>
    private static TopologyOutcome DisableMonitors(DisplayConfiguration snapshot, IDeviceEnumerator devices, IReadOnlyList<MonitorProfile> profiles, WindowsDisplayTopologyMutation mutation)
    {
        var blockers = new List<MonitorOperationResult>();
        var warnings = new List<MonitorOperationResult>();
        var disableIds = mutation.DisableMonitorIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var groups = BuildDisplayGroups(snapshot, devices);
        var matches = ResolveMonitors(profiles, groups);
        // The preferred primary ID is checked together with the disable IDs, so the later
        // matches[preferredId] lookup can rely on a resolved Target.
        var requestedIds = disableIds
            .Append(mutation.PreferredPrimaryMonitorId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An ID unknown to the profiles is Unsupported. An ID whose profile is conflicted is
        // Blocked. A known ID with no matching group is Unsupported. Every ID is checked before
        // returning, so all blockers are reported together.
        foreach (string id in requestedIds)
        {
            if (!matches.TryGetValue(id, out var match))
            {
                blockers.Add(new MonitorOperationResult(id, MonitorOperationStatus.Unsupported, StringDecoder.DecodedString120(), null));
            }
            else if (match.Target is null)
            {
                blockers.Add(new MonitorOperationResult(id, match.IsConflicted ? MonitorOperationStatus.Blocked : MonitorOperationStatus.Unsupported, match.IsConflicted ? StringDecoder.DecodedString122() : StringDecoder.DecodedString121(), null));
            }
        }
        if (blockers.Count > 0)
        {
            return CreateFailure(blockers);
        }

        // After validation every disable ID has a non-null Target, which makes the null-forgiving
        // dereference hold.
        var excludedKeys = disableIds.Select(id => matches[id].Target!.Key).ToHashSet();
        var retainedIndices = snapshot.Paths
            .Select((path, index) => (Path: path, Index: index))
            .Where(row => row.Path.IsActive && !excludedKeys.Contains(DisplayKey.FromPath(row.Path)))
            .Select(row => row.Index)
            .ToList();
        var disabledIds = new List<string>();
        foreach (var id in disableIds)
        {
            // Disabling a monitor that is already inactive gives a Skipped warning rather than a
            // failure. Such IDs are left out of the disabled list.
            if (!matches[id].Target!.IsActive)
            {
                warnings.Add(new MonitorOperationResult(id, MonitorOperationStatus.Skipped, StringDecoder.DecodedString123(), null));
            }
            else
            {
                disabledIds.Add(id);
            }
        }
        // Removing every active path is refused, because the result would leave no display on. The
        // StringDecoder124 value acts as the ID for whole-operation results.
        if (retainedIndices.Count == 0)
        {
            return CreateFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Blocked, StringDecoder.DecodedString125(), null)]);
        }

        // retainedIndices is already ascending, since it was collected in snapshot order.
        // TryCompactModes then rewrites the mode indices of these retainedPaths entries in place.
        var retainedPaths = retainedIndices.Order().Select(index => snapshot.Paths[index]).ToArray();
        if (!TryCompactModes(retainedPaths, snapshot.Modes, out var modes, out var error))
        {
            return CreateFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Failed, error, null)]);
        }

        // The current primary is found with the original snapshot modes, because the snapshot
        // paths still carry uncompacted indices.
        var currentPrimaryKey = snapshot.Paths
            .Where(path => path.IsActive && IsPrimaryAtOrigin(path, snapshot.Modes))
            .Select(DisplayKey.FromPath)
            .Cast<DisplayKey?>()
            .FirstOrDefault();
        string? primaryId = null;
        DisplayKey primaryKey;
        var preferredId = mutation.PreferredPrimaryMonitorId;
        // The primary is chosen in this order: the requested monitor, which must survive the
        // change; then the current primary if it is kept; then the first kept path that has a
        // source mode.
        if (!string.IsNullOrWhiteSpace(preferredId))
        {
            primaryKey = matches[preferredId].Target!.Key;
            if (!retainedPaths.Any(path => DisplayKey.FromPath(path) == primaryKey))
            {
                return CreateFailure([new MonitorOperationResult(preferredId, MonitorOperationStatus.Blocked, StringDecoder.DecodedString126(), null)]);
            }
            primaryId = preferredId;
        }
        else if (currentPrimaryKey is { } currentKey && retainedPaths.Any(path => DisplayKey.FromPath(path) == currentKey))
        {
            primaryKey = currentKey;
            // primaryId is null when no profile resolves to this key, because FirstOrDefault on
            // the dictionary returns a default pair.
            primaryId = matches.FirstOrDefault(entry => entry.Value.Target is not null && entry.Value.Target.Key == currentKey).Key;
        }
        else
        {
            var fallback = retainedPaths.FirstOrDefault(path => path.SourceModeIndex != uint.MaxValue);
            // retainedPaths holds only active paths, so a default result from FirstOrDefault shows
            // up as inactive here and means no kept path has a source mode.
            if (!fallback.IsActive)
            {
                return CreateFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Failed, StringDecoder.DecodedString127(), null)]);
            }
            primaryKey = DisplayKey.FromPath(fallback);
            primaryId = matches.FirstOrDefault(entry => entry.Value.Target is not null && entry.Value.Target.Key == primaryKey).Key;
        }

        var primaryPath = retainedPaths.FirstOrDefault(path => DisplayKey.FromPath(path) == primaryKey && path.SourceModeIndex != uint.MaxValue);
        var primaryError = string.Empty;
        // The primary is set on the compacted mode array, which is the array returned in the
        // outcome. A failure with no message falls back to a generic StringDecoder text.
        if (!primaryPath.IsActive || !DisplayConfig.TrySetPrimarySource(modes, primaryPath.SourceInfo.AdapterId, primaryPath.SourceInfo.Id, out primaryError))
        {
            return CreateFailure([new MonitorOperationResult(primaryId ?? StringDecoder.DecodedString124(), MonitorOperationStatus.Failed, string.IsNullOrWhiteSpace(primaryError) ? StringDecoder.DecodedString128() : primaryError, null)]);
        }

        var retainedKeys = retainedPaths.Select(DisplayKey.FromPath).ToHashSet();
        // Reports every profile ID whose resolved group is still in the kept paths, not only the
        // IDs named in the request.
        var retainedIds = matches
            .Where(entry => entry.Value.Target is not null && retainedKeys.Contains(entry.Value.Target.Key))
            .Select(entry => entry.Key)
            .ToArray();
        return new TopologyOutcome(true, retainedPaths, modes, disabledIds, warnings, retainedIds, primaryId, false, false);
    }

    /// <summary>
    /// Builds a topology from the active paths minus the disabled monitors, plus one available path
    /// for each monitor being enabled. It assigns clone groups instead of returning modes, so the
    /// outcome's mode array is empty. All failures use CreateFlaggedFailure.
    /// </summary>
    internal static TopologyOutcome EnableMonitors(DisplayConfiguration snapshot, IDeviceEnumerator devices, IReadOnlyList<MonitorProfile> profiles, WindowsDisplayTopologyMutation mutation)
    {
        var blockers = new List<MonitorOperationResult>();
        var warnings = new List<MonitorOperationResult>();
        var enableIds = mutation.EnableMonitorIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var disableIds = mutation.DisableMonitorIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An ID that is both enabled and disabled is Blocked. IDs are compared ignoring case,
        // matching how they were deduplicated.
        foreach (var id in enableIds.Intersect(disableIds, StringComparer.OrdinalIgnoreCase))
        {
            blockers.Add(new MonitorOperationResult(id, MonitorOperationStatus.Blocked, StringDecoder.DecodedString129(), null));
        }
        // Any preferred primary, even a blank one, blocks the request, since primary selection is
        // only handled on the disable-only route.
        if (mutation.PreferredPrimaryMonitorId is not null)
        {
            blockers.Add(new MonitorOperationResult(mutation.PreferredPrimaryMonitorId, MonitorOperationStatus.Blocked, StringDecoder.DecodedString130(), null));
        }
        var groups = BuildDisplayGroups(snapshot, devices);
        var matches = ResolveMonitors(profiles, groups);
        var requestedIds = enableIds
            .Concat(disableIds)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var id in requestedIds)
        {
            if (!matches.TryGetValue(id, out var match))
            {
                blockers.Add(new MonitorOperationResult(id, MonitorOperationStatus.Unsupported, StringDecoder.DecodedString120(), null));
            }
            else if (match.Target is null)
            {
                blockers.Add(new MonitorOperationResult(id, match.IsConflicted ? MonitorOperationStatus.Blocked : MonitorOperationStatus.Unsupported, match.IsConflicted ? StringDecoder.DecodedString122() : StringDecoder.DecodedString121(), null));
            }
        }
        if (blockers.Count > 0)
        {
            return CreateFlaggedFailure(blockers);
        }

        var excludedKeys = disableIds.Select(id => matches[id].Target!.Key).ToHashSet();
        var chosenIndices = snapshot.Paths
            .Select((path, index) => (Path: path, Index: index))
            .Where(row => row.Path.IsActive && !excludedKeys.Contains(DisplayKey.FromPath(row.Path)))
            .Select(row => row.Index)
            .ToList();
        // chosenIdentities tracks which DisplayIdentity values are already used, so an enabled
        // monitor cannot take a path whose identity an existing path already holds.
        var chosenIdentities = chosenIndices.Select(index => DisplayIdentity.FromPath(snapshot.Paths[index])).ToHashSet();
        var changedIds = new List<string>();
        foreach (var id in disableIds)
        {
            if (!matches[id].Target!.IsActive)
            {
                warnings.Add(new MonitorOperationResult(id, MonitorOperationStatus.Skipped, StringDecoder.DecodedString123(), null));
            }
            else
            {
                changedIds.Add(id);
            }
        }
        foreach (var id in enableIds)
        {
            var target = matches[id].Target!;
            // A monitor that is already active is Skipped. An unavailable one is Unsupported.
            // Otherwise the first path in its group with an available target and an unused
            // identity is taken, with -1 meaning none exists.
            if (target.IsActive)
            {
                warnings.Add(new MonitorOperationResult(id, MonitorOperationStatus.Skipped, StringDecoder.DecodedString131(), null));
            }
            else if (!target.IsAvailable)
            {
                blockers.Add(new MonitorOperationResult(id, MonitorOperationStatus.Unsupported, StringDecoder.DecodedString132(), null));
            }
            else
            {
                var pathIndex = target.PathIndices
                    .Where(index => snapshot.Paths[index].TargetInfo.TargetAvailable)
                    .FirstOrDefault(index => !chosenIdentities.Contains(DisplayIdentity.FromPath(snapshot.Paths[index])), -1);
                if (pathIndex < 0)
                {
                    blockers.Add(new MonitorOperationResult(id, MonitorOperationStatus.Unsupported, StringDecoder.DecodedString133(), null));
                }
                else
                {
                    chosenIndices.Add(pathIndex);
                    chosenIdentities.Add(DisplayIdentity.FromPath(snapshot.Paths[pathIndex]));
                    changedIds.Add(id);
                }
            }
        }
        // Blockers found during path selection are checked only after the loop, so every failing
        // enable ID is reported together.
        if (blockers.Count > 0)
        {
            return CreateFlaggedFailure(blockers);
        }
        if (chosenIndices.Count == 0)
        {
            return CreateFlaggedFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Blocked, StringDecoder.DecodedString125(), null)]);
        }

        var chosenPaths = chosenIndices.Order().Select(index => snapshot.Paths[index]).ToArray();
        // Kept active paths are checked as well, so the request fails if any chosen path's target
        // is not available.
        if (chosenPaths.Any(path => !path.TargetInfo.TargetAvailable))
        {
            return CreateFlaggedFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Unsupported, StringDecoder.DecodedString134(), null)]);
        }

        var cloneGroups = new Dictionary<DisplayIdentity, ushort>();
        var usedCloneGroups = new HashSet<ushort>();
        // First pass: it records clone groups already set on virtual-mode paths that have no
        // source mode index. ushort.MaxValue means no group. Two paths with the same identity but
        // different groups make planning fail.
        var pathsWithCloneGroup = chosenPaths.Where(candidate => candidate.SupportsVirtualModes && candidate.SourceModeIndex == uint.MaxValue && candidate.SourceInfo.ModeInfo.CloneGroupId != ushort.MaxValue);
        foreach (var display in pathsWithCloneGroup)
        {
            var identity = DisplayIdentity.FromPath(display);
            var cloneGroup = display.SourceInfo.ModeInfo.CloneGroupId;
            if (cloneGroups.TryGetValue(identity, out var existing))
            {
                if (existing == cloneGroup)
                {
                    continue;
                }
                return CreateFlaggedFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Failed, StringDecoder.DecodedString135(), null)]);
            }
            usedCloneGroups.Add(cloneGroup);
            cloneGroups[identity] = cloneGroup;
        }
        // Second pass: each virtual-mode path gets its identity's recorded group, or a newly
        // allocated one shared by later paths with that identity. Other paths are given null. The
        // chosenPaths entries are changed in place.
        foreach (ref var display in chosenPaths.AsSpan())
        {
            ushort? cloneGroup = null;
            if (display.SupportsVirtualModes)
            {
                var identity = DisplayIdentity.FromPath(display);
                if (!cloneGroups.TryGetValue(identity, out var assigned))
                {
                    if (!TryAllocateCloneGroup(usedCloneGroups, out assigned))
                    {
                        return CreateFlaggedFailure([new MonitorOperationResult(StringDecoder.DecodedString124(), MonitorOperationStatus.Failed, StringDecoder.DecodedString136(), null)]);
                    }
                    cloneGroups.Add(identity, assigned);
                }
                cloneGroup = assigned;
            }
            display.AssignCloneGroup(cloneGroup, snapshot.Modes);
        }

        var currentPrimaryKey = snapshot.Paths
            .Where(path => path.IsActive && IsPrimaryAtOrigin(path, snapshot.Modes))
            .Select(DisplayKey.FromPath)
            .Cast<DisplayKey?>()
            .FirstOrDefault();
        string? primaryId = null;
        // No primary is set here. The primary ID is reported only when the current primary's
        // display is still among the chosen paths.
        if (currentPrimaryKey is { } primaryKey && chosenPaths.Any(path => DisplayKey.FromPath(path) == primaryKey))
        {
            primaryId = matches.FirstOrDefault(entry => entry.Value.Target is not null && entry.Value.Target.Key == primaryKey).Key;
        }

        var retainedKeys = chosenPaths.Select(DisplayKey.FromPath).ToHashSet();
        var retainedIds = matches
            .Where(entry => entry.Value.Target is not null && retainedKeys.Contains(entry.Value.Target.Key))
            .Select(entry => entry.Key)
            .ToArray();
        return new TopologyOutcome(true, chosenPaths, Array.Empty<DISPLAYCONFIG_MODE_INFO>(), changedIds, warnings, retainedIds, primaryId, false, true);
    }

    /// <summary>
    /// Returns the lowest value from 0 to 65534 that is not yet in the set, adding it to the set.
    /// For example, with {0, 1, 3} used it returns 2. ushort.MaxValue is never handed out, as it
    /// marks no group. The checked cast cannot overflow, because the loop stops below 65535.
    /// </summary>
    private static bool TryAllocateCloneGroup(HashSet<ushort> usedCloneGroups, out ushort cloneGroup)
    {
        for (uint candidate = 0; candidate < ushort.MaxValue; candidate++)
        {
            var value = checked((ushort)candidate);
            if (usedCloneGroups.Add(value))
            {
                cloneGroup = value;
                return true;
            }
        }
        cloneGroup = ushort.MaxValue;
        return false;
    }

    /// <summary>
    /// Maps each StableId, ignoring case, to its matched group. The match is conflicted, with a
    /// null Target, when the StableId repeats, when another profile shares its normalized path, or
    /// when several groups match. A profile with no matching group gets a null Target but is not
    /// conflicted.
    /// </summary>
    private static Dictionary<string, MonitorMatch> ResolveMonitors(IReadOnlyList<MonitorProfile> profiles, IReadOnlyList<DisplayGroup> displays)
    {
        var resolutions = new Dictionary<string, MonitorMatch>(StringComparer.OrdinalIgnoreCase);
        var duplicateProfiles = profiles
            .GroupBy(profile => profile.StableId, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var duplicatePaths = profiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.LastKnownDisplayPath))
            .GroupBy(profile => NormalizePath(profile.LastKnownDisplayPath), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            var path = NormalizePath(profile.LastKnownDisplayPath);
            var candidates = string.IsNullOrEmpty(path)
                ? Array.Empty<DisplayGroup>()
                : displays.Where(display => string.Equals(NormalizePath(display.DeviceInterfacePath), path, StringComparison.OrdinalIgnoreCase)).ToArray();
            var ambiguous = duplicateProfiles.Contains(profile.StableId)
                || !string.IsNullOrEmpty(path) && duplicatePaths.Contains(path)
                || candidates.Length > 1;
            resolutions[profile.StableId] = new MonitorMatch(
                ambiguous || candidates.Length != 1 ? null : candidates[0],
                ambiguous);
        }
        return resolutions;
    }

    /// <summary>
    /// Keeps only the mode entries these paths use, in order of first use, and rewrites each path's
    /// indices to point into the new array. For example, path A uses source 5 and target 2, and
    /// path B uses source 5 and target 7. The used list is [5, 2, 7], so the mapping is 5→0, 2→1
    /// and 7→2. uint.MaxValue means no mode and is kept as it is.
    /// </summary>
    private static bool TryCompactModes(DisplayPath[] paths, DISPLAYCONFIG_MODE_INFO[] modes, out DISPLAYCONFIG_MODE_INFO[] compactedModes, out string error)
    {
        var usedIndices = new List<uint>();
        foreach (var path in paths)
        {
            foreach (var index in new[] { path.SourceModeIndex, path.TargetModeIndex, path.DesktopModeIndex })
            {
                if (index == uint.MaxValue)
                {
                    continue;
                }
                // An index past the end of the mode table fails the whole compaction, and it
                // returns an empty array.
                if (index >= modes.Length)
                {
                    compactedModes = Array.Empty<DISPLAYCONFIG_MODE_INFO>();
                    error = StringDecoder.DecodedString137();
                    return false;
                }
                if (!usedIndices.Contains(index))
                {
                    usedIndices.Add(index);
                }
            }
        }

        var indexMap = usedIndices
            .Select((index, position) => (Index: index, Position: position))
            .ToDictionary(item => item.Index, item => (uint)item.Position);
        compactedModes = usedIndices.Select(index => modes[(int)index]).ToArray();

        uint MapIndex(uint index) => index != uint.MaxValue ? indexMap[index] : uint.MaxValue;

        foreach (ref var path in paths.AsSpan())
        {
            var sourceIndex = MapIndex(path.SourceModeIndex);
            var targetIndex = MapIndex(path.TargetModeIndex);
            var desktopIndex = MapIndex(path.DesktopModeIndex);
            path.SetModeIndices(sourceIndex, targetIndex, desktopIndex);
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// InfoType 1 marks a source mode entry, whose SourceMode position is read. In Windows, the
    /// primary display's source sits at desktop position (0, 0).
    /// </summary>
    private static bool IsPrimaryAtOrigin(DisplayPath path, IReadOnlyList<DISPLAYCONFIG_MODE_INFO> modes)
    {
        var index = path.SourceModeIndex;
        if (index != uint.MaxValue && index < modes.Count && modes[(int)index].InfoType == 1u)
        {
            var position = modes[(int)index].SourceMode.Position;
            return position.X == 0 && position.Y == 0;
        }
        return false;
    }

    /// <summary>
    /// Blank or null paths become empty. Other paths are trimmed and upper-cased, so matching
    /// ignores case and surrounding whitespace.
    /// </summary>
    internal static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim().ToUpperInvariant();
    }

    internal static TopologyOutcome CreateFailure(IReadOnlyList<MonitorOperationResult> results)
    {
        return new TopologyOutcome(false, Array.Empty<DisplayPath>(), Array.Empty<DISPLAYCONFIG_MODE_INFO>(), Array.Empty<string>(), results, Array.Empty<string>(), null, false, false);
    }

    /// <summary>
    /// Differs from CreateFailure only in the last constructor argument being true, which is the
    /// same value that a successful EnableMonitors outcome passes.
    /// </summary>
    internal static TopologyOutcome CreateFlaggedFailure(IReadOnlyList<MonitorOperationResult> results)
    {
        return new TopologyOutcome(false, Array.Empty<DisplayPath>(), Array.Empty<DISPLAYCONFIG_MODE_INFO>(), Array.Empty<string>(), results, Array.Empty<string>(), null, false, true);
    }

    /// <summary>
    /// Target is null whenever IsConflicted is true, or when no single group matched.
    /// </summary>
    private sealed record MonitorMatch(DisplayGroup? Target, bool IsConflicted);
}
