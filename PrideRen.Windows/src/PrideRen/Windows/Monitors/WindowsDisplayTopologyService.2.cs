/*
 * Reads and changes which monitors are active through a display-configuration provider, running
 * each operation on a thread-pool task. Both the inventory path and the apply path first query the
 * current topology. The query tries the refresh-aware flag set and falls back to the virtual-mode
 * set when the provider reports an invalid parameter. That fallback is remembered in a shared
 * volatile flag, which is also passed into every SetDisplayConfig flag build. TopologyPlanner
 * plans each change, which is validated with a non-applying call and then applied. Every failure
 * other than cancellation becomes a failed result per monitor id.
 */
using System.ComponentModel;
using App.Displays;
using App.Strings;
using Brightness.Backends;
using DisplayInfo.Query;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class WindowsDisplayTopologyService : IWindowsDisplayTopologyService
{
    /// <summary>
    /// These are the QueryDisplayConfig flag sets; the refresh-aware one is used only while the
    /// flag below is true.
    /// </summary>
    private const uint QueryAllPathsVirtualModeAware = 0x11;
    private const uint QueryAllPathsVirtualRefreshAware = 0x51;
    /// <summary>
    /// Win32 error codes are matched by value: 87 triggers the query fallback, and 161 selects a
    /// dedicated message for failed virtual-topology edits.
    /// </summary>
    private const int ErrorInvalidParameter = 87;
    private const int ErrorBadPathName = 161;

    private readonly IDeviceEnumerator api;
    /// <summary>
    /// Starts true and only ever changes to false, on the first query rejected with error 87. It is
    /// volatile because queries run on thread-pool threads.
    /// </summary>
    private volatile bool currentTopologyVirtualModeSupported = true;

    public WindowsDisplayTopologyService()
        : this(new DisplayConfigProvider())
    {
    }

    internal WindowsDisplayTopologyService(IDeviceEnumerator api) =>
        this.api = api;

    internal bool IsExtendedFlagsEnabled =>
        currentTopologyVirtualModeSupported;

    /// <summary>
    /// Other errors from the refresh-aware query propagate. After error 87 the same query is
    /// retried with the virtual-mode set, and later calls go straight to that set.
    /// </summary>
    private DisplayConfiguration QueryCurrentTopology()
    {
        if (currentTopologyVirtualModeSupported)
        {
            try
            {
                return api.QueryDisplayConfig(QueryAllPathsVirtualRefreshAware);
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorInvalidParameter)
            {
                currentTopologyVirtualModeSupported = false;
            }
        }

        return api.QueryDisplayConfig(QueryAllPathsVirtualModeAware);
    }

    public Task<WindowsDisplayTopologyInventory> GetInventoryAsync(
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // The token is checked before and after the query but is not given to Task.Run, so the
        // task always starts.
        cancellationToken.ThrowIfCancellationRequested();
        DisplayConfiguration snapshot = QueryCurrentTopology();
        cancellationToken.ThrowIfCancellationRequested();
        return TopologyPlanner.BuildTopologyInventory(snapshot, api, profiles);
    }, CancellationToken.None);

    public Task<WindowsDisplayTopologyMutationResult> ApplyAsync(
        WindowsDisplayTopologyMutation mutation,
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // OperationCanceledException is rethrown so callers still see cancellation; every other
        // exception is converted into results.
        try
        {
            return ApplyCore(mutation, profiles, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Ids from both lists are merged case-insensitively. DefaultIfEmpty ensures at least
            // one failed entry exists even when both lists are empty.
            string[] requestedIds = mutation.EnableMonitorIds
                .Concat(mutation.DisableMonitorIds)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .DefaultIfEmpty(StringDecoder.DecodedString124())
                .ToArray();

            return new WindowsDisplayTopologyMutationResult(
                false,
                requestedIds
                    .Select(id => new MonitorOperationResult(
                        id,
                        MonitorOperationStatus.Failed,
                        StringDecoder.DecodedString311() + exception.Message,
                        exception))
                    .ToArray(),
                Array.Empty<string>());
        }
    }, CancellationToken.None);

    private WindowsDisplayTopologyMutationResult ApplyCore(
        WindowsDisplayTopologyMutation mutation,
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Planning always works on a freshly queried topology rather than on cached state.
        TopologyOutcome edit = TopologyPlanner.ApplyMutation(
            QueryCurrentTopology(),
            api,
            profiles,
            mutation);
        // A failed plan returns the planner's own results without touching the display.
        if (!edit.Success)
            return new WindowsDisplayTopologyMutationResult(false, edit.OperationResults, Array.Empty<string>());

        // When no monitor would change, the result is reported as unsuccessful but still carries
        // the planner's expected active and primary ids.
        if (edit.AppliedMonitorIds.Count == 0)
        {
            return new WindowsDisplayTopologyMutationResult(
                false,
                edit.OperationResults,
                edit.ExpectedActiveMonitorIds,
                edit.ExpectedPrimaryMonitorId);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Validating first catches a rejected configuration without changing anything, and a
        // nonzero status stops before the real apply. Cancellation is checked between the stages
        // but not once applying starts.
        int validateResult = ExecuteMutation(edit, apply: false);
        if (validateResult != 0)
            return StatusResult(edit, StringDecoder.DecodedString138(), validateResult);

        cancellationToken.ThrowIfCancellationRequested();
        int applyResult = ExecuteMutation(edit, apply: true);
        if (applyResult != 0)
            return StatusResult(edit, StringDecoder.DecodedString139(), applyResult);

        // Each applied id gets a success entry after the planner's results. Ids found in
        // EnableMonitorIds get one message and all other applied ids get the other.
        MonitorOperationResult[] results = edit.OperationResults
            .Concat(edit.AppliedMonitorIds.Select(id => new MonitorOperationResult(
                id,
                MonitorOperationStatus.Success,
                mutation.EnableMonitorIds.Contains(id, StringComparer.OrdinalIgnoreCase)
                    ? StringDecoder.DecodedString313()
                    : StringDecoder.DecodedString312())))
            .ToArray();
        return new WindowsDisplayTopologyMutationResult(
            true,
            results,
            edit.ExpectedActiveMonitorIds,
            edit.ExpectedPrimaryMonitorId);
    }

    /// <summary>
    /// Virtual-topology edits use the topology flag builder, which is not given AllowChanges. Other
    /// edits pass AllowChanges as well.
    /// </summary>
    private uint BuildFlags(TopologyOutcome edit, bool apply)
    {
        if (edit.UsesVirtualTopology)
            return DisplayConfig.BuildTopologyFlags(apply, currentTopologyVirtualModeSupported);

        return DisplayConfig.BuildApplyFlagsWithOptions(apply, edit.AllowChanges, currentTopologyVirtualModeSupported);
    }

    private int ExecuteMutation(TopologyOutcome edit, bool apply)
    {
        uint flags = BuildFlags(edit, apply);
        // Only non-virtual edits submit the mode array; virtual edits send the paths alone.
        if (!edit.UsesVirtualTopology)
            return api.SetDisplayConfig(edit.Paths, edit.Modes, flags);

        return api.SetDisplayConfig(edit.Paths, flags);
    }

    private static WindowsDisplayTopologyMutationResult StatusResult(
        TopologyOutcome edit,
        string reason,
        int nativeStatus)
    {
        Win32Exception exception = new(nativeStatus);
        // Status 161 on a virtual-topology edit gets a fixed message. Otherwise the message
        // combines the stage reason, the numeric status and the Win32 error text. Every applied id
        // is marked failed with that message, and no expected active ids are returned.
        string message = edit.UsesVirtualTopology && nativeStatus == ErrorBadPathName
            ? StringDecoder.DecodedString143()
            : $"{StringDecoder.DecodedString140()}{reason}{StringDecoder.DecodedString141()}{nativeStatus}{StringDecoder.DecodedString142()}{exception.Message}{StringDecoder.DecodedString6()}";
        return new WindowsDisplayTopologyMutationResult(
            false,
            edit.OperationResults
                .Concat(edit.AppliedMonitorIds.Select(id => new MonitorOperationResult(
                    id,
                    MonitorOperationStatus.Failed,
                    message,
                    exception)))
                .ToArray(),
            Array.Empty<string>());
    }
}
