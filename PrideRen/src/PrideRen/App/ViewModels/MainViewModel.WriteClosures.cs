/*
 * Nested helper classes of MainViewModel, each holding captured values (owner, ids, write keys,
 * tokens) and exposing one or two methods that serve as predicates or deferred async delegates.
 * ChillBrightnessCoordinator.ChangeAsync deactivates every layer known to the owner's two layer
 * maps and then prunes or re-records those maps. The factory-holding classes cache their delegate
 * on first start and hand it to RunTrackedAsync. Monitor and profile matching compares ids with
 * OrdinalIgnoreCase, and the write helpers forward a WriteKey's DisplayId to monitorControlService
 * or gpuColorProvider.
 */
using System.Windows;
using System.Windows.Threading;
using App.Desktop;
using PrideRen.App.Localization;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, Behaviors.ISliderInteractionTarget
{
    private sealed partial class ChillBrightnessCoordinator
    {
        /// <summary>
        /// Snapshots are captured once, before any layer is touched, and the same snapshot set is
        /// passed to every deactivation; results from all layers are collected into one
        /// ChillBrightnessChangeResult.
        /// </summary>
        public async Task<ChillBrightnessChangeResult> ChangeAsync()
        {
            var snapshots = Owner.CaptureTargetSnapshots(Owner.CaptureChillBrightnessTargets());
            var results = new List<MonitorOperationResult>();
            // Builds one list from both maps. DistinctBy keeps the first occurrence, so a layer
            // found in both keeps its key from monitorStateByKey. Example: state {"A": L1} and ids
            // {L1: "B", L2: "C"} give [(L1,"A"), (L2,"C")]. ToArray materializes the list so the
            // loop below can edit both maps.
            var layers = Owner.monitorStateByKey
                .Select(entry => (LayerId: entry.Value.LayerId, Key: entry.Key))
                .Concat(Owner.monitorKeysById.Select(entry => (LayerId: entry.Key, Key: entry.Value)))
                .DistinctBy(item => item.LayerId)
                .ToArray();

            foreach (var layer in layers)
            {
                // Checked before each layer. Layers already handled stay deactivated with their
                // map changes kept, and the results gathered so far are dropped when this throws.
                cancellationToken.ThrowIfCancellationRequested();
                var deactivation = await coordinator.DeactivateRetainingFailedRestoresAsync(layer.LayerId, snapshots, cancellationToken);
                Owner.ApplyDeactivationResult(deactivation);
                results.AddRange(MainViewModel.GetDeactivationResults(deactivation));
                // A layer the coordinator no longer knows is removed from both maps. One that
                // still exists keeps an id entry pointing at the key chosen above.
                if (coordinator.GetLayer(layer.LayerId) is null)
                {
                    // Matching keys are copied out first so the dictionary is not changed while
                    // the Where query is still reading it.
                    foreach (var key in Owner.monitorStateByKey.Where(entry => entry.Value.LayerId == layer.LayerId).Select(entry => entry.Key).ToArray())
                    {
                        Owner.monitorStateByKey.Remove(key);
                    }

                    Owner.monitorKeysById.Remove(layer.LayerId);
                }
                else
                {
                    // The indexer also adds the entry when the layer came only from
                    // monitorStateByKey.
                    Owner.monitorKeysById[layer.LayerId] = layer.Key;
                }
            }

            return new ChillBrightnessChangeResult(results);
        }
    }

    private sealed class RestoreTargetFilter
    {
        public (Guid layerId, string key) Target;
        public Func<KeyValuePair<string, ActiveLayer>, bool> LayerFilter;
        /// <summary>
        /// Only the layer id is compared; Target.key plays no part in the match.
        /// </summary>
        public bool MatchesLayer(KeyValuePair<string, ActiveLayer> entry) => entry.Value.LayerId == Target.layerId;
    }

    /// <summary>
    /// Holds the targets and token for a chill-brightness run plus predicates used to pick monitors
    /// and keys.
    /// </summary>
    private sealed class ChillBrightnessClosure
    {
        public MainViewModel Owner;
        public HashSet<string> MonitorIds;
        public PrideRen.Core.Services.ChillBrightnessTarget[] Targets;
        public System.Threading.CancellationToken CancellationToken;
        public Func<Task<ChillBrightnessChangeResult>> CachedFactory;
        /// <summary>
        /// True when the key is missing from either pendingKeys or monitorStateByKey; only a key
        /// present in both counts as resolved.
        /// </summary>
        public bool IsUnresolvedKey(string key) => !Owner.pendingKeys.Contains(key) || !Owner.monitorStateByKey.ContainsKey(key);
        public bool IsSelectedMonitor(PrideRen.Core.Services.ChillBrightnessTarget target) => MonitorIds.Contains(target.MonitorId);
        /// <summary>
        /// ??= stores the method group on the first call, so repeated starts pass the same delegate
        /// instance to RunTrackedAsync.
        /// </summary>
        public Task<ChillBrightnessChangeResult> StartChillBrightnessAsync() => Owner.RunTrackedAsync(CachedFactory ??= ExecuteChillBrightnessAsync);
        /// <summary>
        /// lastBrightnessValue is read when the delegate runs, not when the closure is filled.
        /// </summary>
        public Task<ChillBrightnessChangeResult> ExecuteChillBrightnessAsync() => Owner.SetChillLayerBrightnessAsync(Targets, Owner.lastBrightnessValue, true, CancellationToken);
    }

    private sealed class RestoreKeyMonitorMatcher
    {
        public PrideRen.Core.Models.StateLayerRestoreKeyResult RestoreResult;
        /// <summary>
        /// Matches the monitor whose Id equals the restore key's DisplayId, ignoring case.
        /// </summary>
        public bool MatchesDisplayId(MonitorItemViewModel monitor) => string.Equals(monitor.Id, RestoreResult.Key.DisplayId, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class DeactivationKeyMatcher
    {
        public PrideRen.Core.Models.StateLayerDeactivationResult DeactivationResult;
        public Func<PrideRen.Core.Models.WriteKey, bool> KeyPredicate;
        public bool NotInRestoredKeys(PrideRen.Core.Models.WriteKey writeKey)
        {
            var key = writeKey;
            // True when no restored key equals this one; with empty Keys, All returns true and
            // every key passes.
            return DeactivationResult.Keys.All(restoreKey => !restoreKey.Key.Equals(key));
        }
    }

    private sealed class WriteKeyComparer
    {
        public PrideRen.Core.Models.WriteKey WriteKey;
        /// <summary>
        /// Per-item predicate: true for restore results whose key is not equal to the captured
        /// WriteKey.
        /// </summary>
        public bool KeyDiffersFrom(PrideRen.Core.Models.StateLayerRestoreKeyResult restoreKey) => !restoreKey.Key.Equals(WriteKey);
    }

    private sealed class MonitorBatchContext
    {
        public MainViewModel Owner;
        public uint Brightness;
        public ValueTuple<MonitorItemViewModel, uint, MonitorOperationResult>[] Entries;
        public Task PendingTask;
        /// <summary>
        /// Each monitor gets its own target from GetSyncTargetBrightness, computed from the shared
        /// Brightness.
        /// </summary>
        public (MonitorItemViewModel Item, uint Brightness) PairWithBrightness(MonitorItemViewModel monitor) => (monitor, Owner.GetSyncTargetBrightness(monitor, Brightness));
        /// <summary>
        /// Monitor and value travel with the device result so they can be applied later from
        /// Entries.
        /// </summary>
        public async Task<(MonitorItemViewModel Item, uint Brightness, MonitorOperationResult Result)> ApplyBrightnessAsync((MonitorItemViewModel Item, uint Brightness) item) =>
            (item.Item, item.Brightness, await Owner.monitorControlService.SetBrightnessAsync(item.Item.Id, item.Brightness));
        public void ApplyBrightnessResults()
        {
            // Item3, the operation result, is not consulted here; every entry the caller put in
            // Entries updates the view model and the stored profile.
            foreach (var entry in Entries)
            {
                entry.Item1.SetBrightnessFromDevice(entry.Item2);
                // First profile with a matching StableId, ignoring case; monitors without a
                // profile only get the view-model update.
                var monitorProfile = Owner.Settings.Monitors.FirstOrDefault(profile => string.Equals(profile.StableId, entry.Item1.Id, StringComparison.OrdinalIgnoreCase));
                if (monitorProfile is not null)
                {
                    monitorProfile.LastKnownBrightness = entry.Item2;
                }
            }

            // The sync callback runs once per batch and only when there was at least one entry.
            // Its task is stored in PendingTask, not awaited, so awaiting it is left to the
            // caller; an empty batch leaves PendingTask unchanged.
            if (Entries.Length > 0 && Owner.onSyncModeChanged is not null)
            {
                PendingTask = Owner.onSyncModeChanged();
            }
        }
    }

    private sealed class BrightnessEntryProfileMatcher
    {
        public ValueTuple<MonitorItemViewModel, uint, MonitorOperationResult> Entry;
        /// <summary>
        /// Matches the profile whose StableId equals the entry's monitor Id, ignoring case.
        /// </summary>
        public bool MatchesStableId(MonitorProfile profile) => string.Equals(profile.StableId, Entry.Item1.Id, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MonitorIdFilter
    {
        public string MonitorId;
        /// <summary>
        /// Case-insensitive comparison against the captured MonitorId.
        /// </summary>
        public bool MatchesMonitorId(MonitorItemViewModel monitor) => string.Equals(monitor.Id, MonitorId, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MonitorStableIdMatcher
    {
        public MonitorItemViewModel Monitor;
        public bool MatchesMonitorStableId(MonitorProfile profile) => string.Equals(profile.StableId, Monitor.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same shape as ChillBrightnessClosure, but the run uses default(CancellationToken), so it
    /// cannot be cancelled through a token.
    /// </summary>
    private sealed class ApplyRequest
    {
        public IReadOnlyList<ChillBrightnessTarget> Targets;
        public MainViewModel Owner;
        public Func<Task<ChillBrightnessChangeResult>> CachedFactory;
        public Task<ChillBrightnessChangeResult> StartRunAsync() => Owner.RunTrackedAsync(CachedFactory ??= RunAsync);
        public Task<ChillBrightnessChangeResult> RunAsync() => Owner.SetChillLayerBrightnessAsync(Targets, Owner.lastBrightnessValue, true, default(System.Threading.CancellationToken));
    }

    private sealed class CoordinatorWriteScope<TResult>
    {
        public ChillBrightnessControlService Coordinator;
        public bool IsWriteAuthorized;
        public Func<Task<TResult>> Factory;

        /// <summary>
        /// The using declaration disposes the authorization scope only after the awaited factory
        /// completes, so the scope covers the whole write. With a null Coordinator, ?. yields null,
        /// using does nothing, and the factory runs without a scope.
        /// </summary>
        public async Task<TResult> RunAuthorizedAsync()
        {
            using var authorizationScope = Coordinator?.EnterCoordinatorWriteAuthorization(IsWriteAuthorized);
            return await Factory();
        }
    }

    private sealed class ProfileStableIdMatcher
    {
        public MonitorItemViewModel Monitor;
        public bool MatchesProfileStableId(MonitorProfile profile) => string.Equals(profile.StableId, Monitor.Id, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class PresetIdMatcher
    {
        public Guid PresetId;
        /// <summary>
        /// Preset ids are compared by Guid equality.
        /// </summary>
        public bool MatchesPresetId(Preset preset) => preset.Id == PresetId;
    }

    /// <summary>
    /// ApplyPresetWithResultAsync ignores State, while ApplyPresetWithContextAsync passes State and
    /// the SerialTaskQueue work token through.
    /// </summary>
    private sealed class PresetApplyClosure
    {
        public MainViewModel Owner;
        public Preset Preset;
        public WriteOrigin Origin;
        public object State;
        public Task<PresetApplicationResult> ApplyPresetWithResultAsync() => Owner.ApplyPresetWithResultAsync(Preset, Origin);
        public Task<PresetApplyOutcome> ApplyPresetWithContextAsync(SerialTaskQueue.WorkToken token) => Owner.ApplyPresetWithOriginAsync(Preset, Origin, State, token);
    }

    private sealed class WriteKeyTransitionClosure
    {
        public MainViewModel Owner;
        public WriteKey WriteKey;
        public object State;
        public PresetTransition Transition;
        public WriteOrigin Origin;
        public StateLayerWriteContext WriteContext;
        public System.Threading.CancellationToken CancellationToken;
        public bool IsForced;
        /// <summary>
        /// Same inputs as TransitionRunner, but routed through QueueMonitorWriteAsync instead of
        /// WriteMonitorValueAsync.
        /// </summary>
        public Task<MonitorOperationResult> ApplyTransitionAsync() => Owner.QueueMonitorWriteAsync(WriteKey, State, Transition, Origin, WriteContext, CancellationToken, IsForced);
    }

    private sealed class TransitionRunner
    {
        public MainViewModel Owner;
        public WriteKey WriteKey;
        public object State;
        public PresetTransition Transition;
        public WriteOrigin Origin;
        public StateLayerWriteContext WriteContext;
        public System.Threading.CancellationToken CancellationToken;
        public bool IsForced;
        /// <summary>
        /// Passes every captured field straight to WriteMonitorValueAsync, including IsForced.
        /// </summary>
        public Task<MonitorOperationResult> RunTransitionAsync() => Owner.WriteMonitorValueAsync(WriteKey, State, Transition, Origin, WriteContext, CancellationToken, IsForced);
    }

    /// <summary>
    /// MatchesMonitorId uses MonitorId, while the read, the write and MatchesWriteKeyDisplayId use
    /// WriteKey.DisplayId; the two fields are set independently.
    /// </summary>
    private sealed class MonitorBrightnessAccessor
    {
        public string MonitorId;
        public WriteKey WriteKey;
        public MainViewModel Owner;
        public bool MatchesMonitorId(MonitorItemViewModel monitor) => string.Equals(monitor.Id, MonitorId, StringComparison.OrdinalIgnoreCase);
        public bool MatchesWriteKeyDisplayId(MonitorItemViewModel monitor) => string.Equals(monitor.Id, WriteKey.DisplayId, StringComparison.OrdinalIgnoreCase);
        public Task<(MonitorOperationResult Result, uint? Brightness)> GetBrightnessAsync(System.Threading.CancellationToken cancellationToken) => Owner.monitorControlService.GetBrightnessAsync(WriteKey.DisplayId, cancellationToken);
        public Task<MonitorOperationResult> SetBrightnessAsync(uint value, System.Threading.CancellationToken cancellationToken) => Owner.monitorControlService.SetBrightnessAsync(WriteKey.DisplayId, value, cancellationToken);
    }

    /// <summary>
    /// Reuses the accessor's Owner and WriteKey. Reads, writes and feature matching all use the
    /// same FeatureCode, so Accessor must be set before any call.
    /// </summary>
    private sealed class KindWriteState
    {
        public byte FeatureCode;
        public MonitorBrightnessAccessor Accessor;
        public bool MatchesFeatureCode(MonitorFeature feature) => feature.Code == FeatureCode;
        public Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(System.Threading.CancellationToken cancellationToken) => Accessor.Owner.monitorControlService.GetFeatureAsync(Accessor.WriteKey.DisplayId, FeatureCode, cancellationToken);
        public Task<MonitorOperationResult> SetFeatureAsync(uint value, System.Threading.CancellationToken cancellationToken) => Accessor.Owner.monitorControlService.SetFeatureAsync(Accessor.WriteKey.DisplayId, FeatureCode, value, cancellationToken);
    }

    private sealed class SaturationAccessor
    {
        public MonitorSnapshot Snapshot;
        public KindWriteState FeatureAccessor;
        /// <summary>
        /// Saturation goes through gpuColorProvider with the captured snapshot, not through
        /// monitorControlService, reaching the owner via FeatureAccessor.Accessor.
        /// </summary>
        public Task<MonitorOperationResult> SetSaturationAsync(uint value, System.Threading.CancellationToken cancellationToken) => FeatureAccessor.Accessor.Owner.gpuColorProvider.SetSaturationAsync(Snapshot, value, cancellationToken);
    }

    private sealed class MonitorIdPairMatcher
    {
        public string MonitorId;
        public MonitorItemViewModel Monitor;
        public bool MatchesId(MonitorItemViewModel monitor) => string.Equals(monitor.Id, MonitorId, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Compares against Monitor.Id rather than MonitorId, so Monitor must be set for this
        /// predicate.
        /// </summary>
        public bool IsDifferentMonitor(MonitorItemViewModel monitor) => !string.Equals(monitor.Id, Monitor.Id, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class BrightnessCeilingMatcher
    {
        public uint MaxBrightness;
        /// <summary>
        /// Rounds, then clamps to 0..100 before the uint cast so a negative value cannot wrap.
        /// Math.Round defaults to rounding half to even: 42.6 becomes 43 and 42.5 becomes 42. A
        /// stored 150 becomes 100.
        /// </summary>
        public bool IsBrightnessAtMost(MonitorItemViewModel monitor) => (uint)Math.Clamp(Math.Round(monitor.Brightness), 0, 100) <= MaxBrightness;
    }

    private sealed class ActiveBrightnessMatcher
    {
        public string MonitorId;
        /// <summary>
        /// All three must hold: matching id, brightness support, and power on.
        /// </summary>
        public bool IsActiveBrightnessMonitor(MonitorItemViewModel monitor) => string.Equals(monitor.Id, MonitorId, StringComparison.OrdinalIgnoreCase) && monitor.SupportsBrightness && monitor.IsPowerOn;
    }

    private sealed class ActiveBrightnessIdMatcher
    {
        public string MonitorId;
        public MainViewModel Owner;
        /// <summary>
        /// Same test as ActiveBrightnessMatcher, with Owner added for the focus check below.
        /// </summary>
        public bool IsActiveMonitorWithId(MonitorItemViewModel monitor) => string.Equals(monitor.Id, MonitorId, StringComparison.OrdinalIgnoreCase) && monitor.SupportsBrightness && monitor.IsPowerOn;
        /// <summary>
        /// Compares against focusedMonitorId, ignoring case.
        /// </summary>
        public bool MatchesFocusedMonitor(MonitorItemViewModel monitor) => string.Equals(monitor.Id, Owner.focusedMonitorId, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MonitorEntryKeyMatcher
    {
        public KeyValuePair<string, uint> Entry;
        /// <summary>
        /// Only the entry's key is matched; its uint Value plays no part.
        /// </summary>
        public bool MatchesEntryKey(MonitorItemViewModel monitor) => string.Equals(monitor.Id, Entry.Key, StringComparison.OrdinalIgnoreCase);
    }
}
