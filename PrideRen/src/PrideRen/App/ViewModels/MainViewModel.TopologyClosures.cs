/*
 * Small helper classes that hold captured state for delegates and async steps used by the main
 * view model: bringing a display back, applying a topology change, matching monitors, inputs,
 * write keys and brightness keys, clearing a stale status, and running chill brightness changes.
 * The two topology flows follow the same order: raise IsApplyingWindowsTopology, record the
 * current refresh generation, apply the mutation, wait for the monitor list to refresh past that
 * generation, reload the topology inventory, then report a status and return a result. Each helper
 * reads and writes the owning view model's fields through its Owner reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Localizer = global::App.Desktop.Localizer;
using UiStrings = global::Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    private sealed partial class BringBackDisplayContext
    {
        /// <summary>
        /// Re-enables MonitorId in the Windows topology and then switches that monitor to
        /// ReturnInputCode. Every early exit and the final step return a result built with an empty
        /// Guid and no extra writes; only the result list differs.
        /// </summary>
        internal async Task<PresetApplicationResult> BringBackDisplayAsync()
        {
            // The flag is raised before any await and cleared in the finally block, so it stays
            // set for the whole flow, including early returns and exceptions.
            Owner.IsApplyingWindowsTopology = true;
            try
            {
                var preset = Owner.Settings.Monitors.FirstOrDefault(MatchesProfileStableId);
                var inputName = DescribeReturnInput(preset, ReturnInputCode);
                // The generation is read before the mutation so the refresh wait can tell a
                // refresh caused by this change from one that had already completed.
                var expectedPersistedGeneration = Volatile.Read(ref Owner.lastRefreshTicks);

                // The mutation lists only MonitorId as a display to enable, with an empty fallback
                // list.
                var mutationResult = await Owner.windowsTopologyService.ApplyAsync(
                    new WindowsDisplayTopologyMutation([MonitorId], [], null),
                    Owner.GetTopologyProfiles(),
                    CancellationToken.None);
                var mutationFailure = mutationResult.Results.FirstOrDefault(result => !result.IsSuccess);
                // Stops when any result failed, or when nothing was applied and no monitor is
                // expected to become active. Applied false with expected monitors still present
                // continues to the refresh wait.
                if (mutationFailure is not null ||
                    !mutationResult.Applied && mutationResult.ExpectedActiveMonitorIds.Count == 0)
                {
                    // The status text uses the first failing message, then the first result's
                    // message, then the localized generic failure text. The error flag is set only
                    // when a result actually failed.
                    var reason = mutationFailure?.Message ??
                                  mutationResult.Results.FirstOrDefault()?.Message ??
                                  Localizer.Get(UiStrings.WindowsTopologyApplyFailed());
                    Owner.SetStatus(reason, true, mutationFailure is not null);
                    return BuildApplyResult(
                        Guid.Empty,
                        mutationResult.Results,
                        [],
                        null);
                }

                var operationResult = await Owner.WaitForRefreshedMonitorsAsync(
                    [MonitorId],
                    expectedPersistedGeneration,
                    MonitorDetectionMode.Fast,
                    true,
                    CancellationToken.None);
                // A non-null result from the wait means the refreshed monitor could not be
                // confirmed, so the input is never switched.
                if (operationResult is not null)
                {
                    Owner.SetStatus(operationResult.Message, true, true);
                    return BuildApplyResult(
                        Guid.Empty,
                        [.. mutationResult.Results, operationResult],
                        [],
                        null);
                }

                var monitor = Owner.Monitors.FirstOrDefault(MatchesItemId);
                // The display name falls back from the live monitor name to the preset's custom
                // name, then its last known friendly name, then the raw id.
                var monitorName = monitor?.Name ?? preset?.CustomName ?? preset?.LastKnownFriendlyName ?? MonitorId;
                MonitorOperationResult setResult;
                // The input write is tagged as user-originated only for the duration of this call;
                // disposing the scope pops the origin.
                using (WriteOriginContext.Push(WriteOrigin.User))
                {
                    setResult = await Owner.monitorControlService.SetInputAsync(MonitorId, ReturnInputCode, CancellationToken.None);
                }

                // Starts as a completed task so the await below is harmless when there is no
                // preset or no sync callback.
                var resetTask = Task.CompletedTask;
                // Inside the tracked action, the preset's stored KVM return input is cleared once
                // the return has been attempted, and the sync callback is started if one is
                // registered. The resulting task is awaited only when TryRunTracked returns true.
                if (Owner.TryRunTracked(() =>
                    {
                        if (preset is null)
                        {
                            return;
                        }

                        preset.KvmReturnInputCode = null;
                        preset.KvmReturnInputName = null;
                        if (Owner.onSyncModeChanged != null)
                        {
                            resetTask = Owner.onSyncModeChanged();
                        }
                    }))
                {
                    await resetTask;
                }

                // The inventory is reloaded after the input write, whether or not the write
                // applied, so the topology view matches the new active set.
                await Owner.LoadTopologyInventoryAsync(CancellationToken.None);
                // Only a confirmed write updates the monitor's shown input. Otherwise the failure
                // text is shown, and it is flagged as an error only when the operation also
                // reported failure.
                if (setResult.WasApplied)
                {
                    monitor?.ApplyConfirmedInput(ReturnInputCode);
                    Owner.SetStatus(Localizer.Format(UiStrings.WindowsTopologyStatusSuccess(), new object[] { monitorName, inputName }), true, false);
                }
                else
                {
                    Owner.SetStatus(Localizer.Format(UiStrings.WindowsTopologyStatusFailure(), new object[] { monitorName, inputName }), true, !setResult.IsSuccess);
                }

                return BuildApplyResult(
                    Guid.Empty,
                    [.. mutationResult.Results, setResult],
                    [],
                    null);
            }
            finally
            {
                Owner.IsApplyingWindowsTopology = false;
            }
        }
    }

    /// <summary>
    /// Holds one input code for a predicate that picks the input source with that exact byte code.
    /// </summary>
    private sealed class KvmCodeMatcher
    {
        public byte Code;

        internal bool MatchesCode(InputSource input)
        {
            return input.Code == Code;
        }
    }

    /// <summary>
    /// Applies a topology change that enables monitorIds and uses fallbackMonitorIds as the
    /// fallback list. Status is set without the error flag on every path.
    /// </summary>
    private sealed class TopologyMutationRunner
    {
        public MainViewModel Owner;
        public IReadOnlyList<string> monitorIds;
        public IReadOnlyList<string> fallbackMonitorIds;

        internal async Task<PresetApplicationResult> ApplyTopologyMutationAsync()
        {
            Owner.IsApplyingWindowsTopology = true;
            try
            {
                var expectedPersistedGeneration = Volatile.Read(ref Owner.lastRefreshTicks);
                var mutationResult = await Owner.windowsTopologyService.ApplyAsync(
                    new WindowsDisplayTopologyMutation(monitorIds, fallbackMonitorIds, null),
                    Owner.GetTopologyProfiles(),
                    CancellationToken.None);
                // The first result the shared IsRejected predicate selects is treated as the
                // failure.
                var mutationFailure = mutationResult.Results.FirstOrDefault(DelegateCache.DelegateFactory.IsRejected);
                if (mutationFailure is not null ||
                    !mutationResult.Applied &&
                    mutationResult.ExpectedActiveMonitorIds.Count == 0)
                {
                    var reason = mutationFailure?.Message ??
                                  mutationResult.Results.FirstOrDefault()?.Message ??
                                  Localizer.Get(UiStrings.WindowsTopologyApplyFailed());
                    Owner.SetStatus(reason, true, false);
                    return BuildApplyResult(
                        Guid.Empty,
                        mutationResult.Results,
                        [],
                        null);
                }

                // When no monitors are enabled, the wait watches the fallback ids instead. The
                // boolean passed alongside is true only when monitorIds is non-empty.
                var effectiveChangedInventoryIds = monitorIds.Count > 0 ? monitorIds : fallbackMonitorIds;
                var operationResult = await Owner.WaitForRefreshedMonitorsAsync(
                    effectiveChangedInventoryIds,
                    expectedPersistedGeneration,
                    MonitorDetectionMode.Fast,
                    monitorIds.Count > 0,
                    CancellationToken.None);
                if (operationResult is not null)
                {
                    Owner.SetStatus(operationResult.Message, true, false);
                    return BuildApplyResult(
                        Guid.Empty,
                        [.. mutationResult.Results, operationResult],
                        [],
                        null);
                }

                await Owner.LoadTopologyInventoryAsync(CancellationToken.None);
                // The success message depends on whether any monitor ids were enabled; with none,
                // the no-block-writes text is shown.
                Owner.SetStatus(
                    Localizer.Get(monitorIds.Count > 0
                        ? UiStrings.WindowsTopologyChangedMonitorsDetected()
                        : UiStrings.MonitorOperationApplyNoBlockWrites()),
                    true,
                    false);
                return BuildApplyResult(
                    Guid.Empty,
                    mutationResult.Results,
                    [],
                    null);
            }
            finally
            {
                Owner.IsApplyingWindowsTopology = false;
            }
        }
    }

    /// <summary>
    /// Predicate state for filtering ids by selection: with Expected true it keeps ids in
    /// selectedKeys, with false it keeps ids not in it.
    /// </summary>
    private sealed class MonitorIdMatcher
    {
        public MainViewModel Owner;
        public bool Expected;
        public Func<string, bool> monitorIdPredicate;

        internal bool MatchesMonitorId(string id)
        {
            return Owner.selectedKeys.Contains(id) == Expected;
        }
    }

    private sealed class WriteKeyMatcher
    {
        public Dictionary<WriteKey, int> keyCounts;
        public MainViewModel Owner;

        /// <summary>
        /// Keeps a (write, count) pair only when its count equals the tally stored for its key. The
        /// dictionary indexer throws KeyNotFoundException if the key was never counted.
        /// </summary>
        internal bool HasMatchingCount((ResolvedPresetWrite, int) item)
        {
            return keyCounts[item.Item1.Key] == item.Item2;
        }

        /// <summary>
        /// The last journaled value for the key is attached when a journal exists, and null
        /// otherwise.
        /// </summary>
        internal MonitorKeyEntry CreateEntry((ResolvedPresetWrite, int) item)
        {
            return new MonitorKeyEntry(item.Item1.Key, item.Item1.DesiredValue, Owner.writeJournal?.Last(item.Item1.Key));
        }
    }

    /// <summary>
    /// Captures the overlay revision at the time a delayed status clear is scheduled.
    /// </summary>
    private sealed class StatusClearContext
    {
        public int version;
        public MainViewModel Owner;

        internal void ClearStatusIfCurrent()
        {
            // Any newer status bumps the revision, so an old clear is skipped. For example,
            // capturing 5 and reading 6 leaves the newer message visible.
            if (version != Volatile.Read(ref Owner.overlayRevision))
            {
                return;
            }

            Owner.Status = string.Empty;
            Owner.IsStatusError = false;
        }
    }

    private sealed class ChillActivationContext
    {
        public MainViewModel Owner;
        public IReadOnlyList<ChillBrightnessTarget> targets;
        public Func<Task<ChillBrightnessChangeResult>> changeFunc;

        /// <summary>
        /// The first call stores ApplyChangeAsync in changeFunc, and later calls reuse that stored
        /// delegate.
        /// </summary>
        internal Task<ChillBrightnessChangeResult> RunChangeAsync()
        {
            return Owner.RunTrackedAsync(changeFunc ??= ApplyChangeAsync);
        }

        /// <summary>
        /// The brightness value is read from Owner when the change runs, not when this context was
        /// created.
        /// </summary>
        internal Task<ChillBrightnessChangeResult> ApplyChangeAsync()
        {
            return Owner.SetChillLayerBrightnessAsync(targets, Owner.lastBrightnessValue, false, CancellationToken.None);
        }
    }

    private sealed class MonitorItemIdMatcher
    {
        public MonitorOperationResult Result;

        /// <summary>
        /// Matches a view-model item to the result's monitor id using a case-insensitive ordinal
        /// comparison.
        /// </summary>
        internal bool MatchesItemId(MonitorItemViewModel item)
        {
            return string.Equals(item.Id, Result.MonitorId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ActiveKeyMatcher
    {
        public ChillBrightnessTarget Target;

        internal bool MatchesDisplayKey(StateLayerActivationKeyResult result)
        {
            var key = result.Key;
            // A null key yields false before the display id is read, because && short-circuits.
            // Only brightness keys for the target monitor, compared ignoring case, match.
            var isBrightness = key is not null && key.Kind == SettingKind.Brightness;
            return isBrightness && string.Equals(result.Key.DisplayId, Target.MonitorId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class ChillBrightnessCoordinator
    {
        public MainViewModel Owner;
        public CancellationToken cancellationToken;
        public StateLayerCoordinator coordinator;

        internal Task<ChillBrightnessChangeResult> ChangeWithDelegateAsync()
        {
            return Owner.RunTrackedAsync(ChangeAsync);
        }

        /// <summary>
        /// The result argument is ignored. This returns true while either monitorStateByKey or
        /// monitorKeysById holds any entry, and HasPendingCoordinatorChanges applies the same test.
        /// </summary>
        internal bool HasPendingOutputs(ChillBrightnessChangeResult result)
        {
            return Owner.monitorStateByKey.Count > 0 || Owner.monitorKeysById.Count > 0;
        }

        internal bool HasPendingCoordinatorChanges(ChillBrightnessChangeResult result)
        {
            return Owner.monitorStateByKey.Count > 0 || Owner.monitorKeysById.Count > 0;
        }
    }
}
