/*
 * Lists and changes which displays are active by querying the current path layout through an
 * IDisplayConfig and handing it to WindowsDisplayTopologyPlanner, which builds an inventory or a
 * plan to submit. Every query goes through QueryActiveTopology, which tries the refresh-rate-aware
 * flags first and switches to the mode-aware flags for the rest of the instance's life once those
 * are rejected. A change is always submitted twice, first to validate and then to apply. Failures
 * come back as per-monitor results rather than exceptions, except cancellation.
 */
using System.ComponentModel;
using Brightness.Backends;
using DisplayInfo.Query;
using Messages;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class WindowsDisplayTopologyService : IWindowsDisplayTopologyService
{
    private const uint QueryAllPathsVirtualModeAware = 0x11;
    private const uint QueryAllPathsVirtualRefreshRateAware = 0x51;
    private const int ErrorSuccess = 0;
    private const int ErrorInvalidParameter = 87;
    private const int TopologyRejectedStatus = 161;

    private readonly IDisplayConfig _interop;
    /// <summary>
    /// Starts true and only ever changes from true to false, in QueryActiveTopology. It is volatile
    /// because the public methods run on thread-pool threads. CreateFlags also reads it, so after a
    /// fallback the submit flags are built with the same setting the query used.
    /// </summary>
    private volatile bool _extendedCcdSupported = true;

    public WindowsDisplayTopologyService()
        : this(new DisplayConfigProvider())
    {
    }

    internal WindowsDisplayTopologyService(IDisplayConfig interop)
    {
        _interop = interop;
    }

    internal bool IsExtendedTopologyEnabled => _extendedCcdSupported;

    private DisplayConfiguration QueryActiveTopology()
    {
        if (_extendedCcdSupported)
        {
            try
            {
                return _interop.GetPathInfo(QueryAllPathsVirtualRefreshRateAware);
            }
            catch (Win32Exception exception)
                when (exception.NativeErrorCode == ErrorInvalidParameter)
            {
                // Only ErrorInvalidParameter triggers the fallback. Any other Win32Exception
                // propagates and leaves the flag set.
                _extendedCcdSupported = false;
            }
        }

        return _interop.GetPathInfo(QueryAllPathsVirtualModeAware);
    }

    public Task<WindowsDisplayTopologyInventory> GetInventoryAsync(
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // Task.Run is given CancellationToken.None, so the token is honoured only at these two
            // checks and a native query already running is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            var activeTopology = QueryActiveTopology();
            cancellationToken.ThrowIfCancellationRequested();
            return WindowsDisplayTopologyPlanner.BuildInventory(
                activeTopology,
                _interop,
                profiles);
        }, CancellationToken.None);

    public Task<WindowsDisplayTopologyMutationResult> ApplyAsync(
        WindowsDisplayTopologyMutation mutation,
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            try
            {
                return Apply(mutation, profiles, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Any unexpected failure marks every requested monitor as failed. Enable and
                // disable ids are merged and deduplicated case-insensitively, keeping the first
                // spelling, so enable [A, b] with disable [B] yields A and b. With no ids at all,
                // a single placeholder id from the string table keeps the result non-empty.
                var monitorIds = mutation.EnableMonitorIds
                    .Concat(mutation.DisableMonitorIds)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .DefaultIfEmpty(StringTable.GetString135());
                return new WindowsDisplayTopologyMutationResult(
                    Succeeded: false,
                    MonitorResults: monitorIds
                        .Select(monitorId => new MonitorOperationResult(
                            monitorId,
                            MonitorOperationStatus.Failed,
                            StringTable.GetString361() +
                                exception.Message,
                            exception))
                        .ToArray(),
                    ManualRecoveryInstructions: [],
                    RecoveryPath: null);
            }
        }, CancellationToken.None);

    private WindowsDisplayTopologyMutationResult Apply(
        WindowsDisplayTopologyMutation mutation,
        IReadOnlyList<MonitorProfile> profiles,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var plan = WindowsDisplayTopologyPlanner.Prepare(
            QueryActiveTopology(),
            _interop,
            profiles,
            mutation);
        // A plan that cannot be applied returns the planner's own results with no recovery
        // details, because nothing was submitted.
        if (!plan.CanApply)
        {
            return new WindowsDisplayTopologyMutationResult(
                Succeeded: false,
                MonitorResults: plan.MonitorResults,
                ManualRecoveryInstructions: [],
                RecoveryPath: null);
        }

        // With nothing pending there is nothing to submit. The result still reports failure, but
        // it carries the plan's recovery instructions and path.
        if (plan.PendingMonitorIds.Count == 0)
        {
            return new WindowsDisplayTopologyMutationResult(
                Succeeded: false,
                MonitorResults: plan.MonitorResults,
                ManualRecoveryInstructions: plan.ManualRecoveryInstructions,
                RecoveryPath: plan.RecoveryPath);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Validating first means a layout the system rejects is never applied. Cancellation is not
        // checked after the apply call starts.
        var validationResult = ApplyPlan(plan, apply: false);
        if (validationResult != ErrorSuccess)
        {
            return CreateErrorResult(
                plan,
                StringTable.GetString149(),
                validationResult);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var applyResult = ApplyPlan(plan, apply: true);
        if (applyResult != ErrorSuccess)
        {
            return CreateErrorResult(
                plan,
                StringTable.GetString150(),
                applyResult);
        }

        // The planner's existing results are kept, and each pending monitor is added as Applied.
        // The message depends on whether its id appears, case-insensitively, in the enable list;
        // every other pending id gets the other message.
        var monitorResults = plan.MonitorResults
            .Concat(plan.PendingMonitorIds.Select(monitorId => new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Applied,
                mutation.EnableMonitorIds.Contains(
                    monitorId,
                    StringComparer.OrdinalIgnoreCase)
                    ? StringTable.GetString363()
                    : StringTable.GetString362(),
                null)))
            .ToArray();
        return new WindowsDisplayTopologyMutationResult(
            Succeeded: true,
            MonitorResults: monitorResults,
            ManualRecoveryInstructions: plan.ManualRecoveryInstructions,
            RecoveryPath: plan.RecoveryPath);
    }

    private uint CreateFlags(
        WindowsDisplayTopologyPlan plan,
        bool apply)
    {
        // Topology-only plans leave PersistentMutation out of the flags. Both variants carry the
        // validate-or-apply choice and the current extended setting.
        return plan.IsTopologyOnly
            ? DisplayConfigFlags.Create(apply, _extendedCcdSupported)
            : DisplayConfigFlags.Create(
                apply,
                plan.PersistentMutation,
                _extendedCcdSupported);
    }

    private int ApplyPlan(
        WindowsDisplayTopologyPlan plan,
        bool apply)
    {
        var flags = CreateFlags(plan, apply);
        // Returns the raw status code, where ErrorSuccess is zero. Topology-only plans pass only
        // paths; other plans pass paths and modes.
        return plan.IsTopologyOnly
            ? _interop.SetDisplayConfig(
                plan.Paths,
                flags)
            : _interop.SetDisplayConfig(
                plan.Paths,
                plan.Modes,
                flags);
    }

    private static WindowsDisplayTopologyMutationResult CreateErrorResult(
        WindowsDisplayTopologyPlan plan,
        string action,
        int result)
    {
        // Wrapping the code in Win32Exception supplies the system message for it, and that one
        // exception instance is attached to every failed monitor.
        var error = new Win32Exception(result);
        // TopologyRejectedStatus on a topology-only plan gets its own fixed message. Any other
        // code is reported with the action, the number and the system message.
        var failureMessage = plan.IsTopologyOnly &&
            result == TopologyRejectedStatus
            ? StringTable.GetString154()
            : $"{StringTable.GetString151()}{action}{StringTable.GetString152()}{result}" +
                $"{StringTable.GetString153()}{error.Message}{StringTable.GetString6()}";
        var monitorResults = plan.MonitorResults
            .Concat(plan.PendingMonitorIds.Select(monitorId =>
                new MonitorOperationResult(
                    monitorId,
                    MonitorOperationStatus.Failed,
                    failureMessage,
                    error)))
            .ToArray();

        return new WindowsDisplayTopologyMutationResult(
            Succeeded: false,
            MonitorResults: monitorResults,
            ManualRecoveryInstructions: [],
            RecoveryPath: null);
    }
}
