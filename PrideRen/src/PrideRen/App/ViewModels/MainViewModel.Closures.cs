/*
 * Adapts the main view model's state to the predicates, projections and callbacks used by its
 * commands, LINQ queries and background refreshes. CommandClosure wraps owner members as command
 * actions and can-execute checks, and DelegateCache holds stateless selectors over results,
 * snapshots and topology targets. The remaining nested classes carry captured values (a snapshot,
 * a monitor id, an id set, a work token) in public fields that must be filled before their methods
 * run, and they read or replace owner state such as selectedKeys, Monitors,
 * InactiveWindowsDisplays and Status. BrightnessSyncRunner and TopologyRefresher run multi-step
 * flows that touch shared owner collections and status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.App.Views;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Binds owner members to command delegates; every method dereferences Owner, so it must be
    /// assigned before any command can fire.
    /// </summary>
    private sealed class CommandClosure
    {
        public MainViewModel Owner;

        public System.Action FallbackAction;

        internal void ReportError(System.Exception exception)
        {
            // The true argument marks the status as an error, so the exception's message is shown
            // in the error state.
            Owner.SetStatus(exception.Message, true, false);
        }

        internal void ClearBrightnessSync()
        {
            // Only clears the flag; nothing here ever sets it back to true.
            Owner.IsApplyingSynchronizedBrightness = false;
        }

        internal System.Threading.Tasks.Task RefreshAllAsync()
        {
            // Always passes false and MonitorDetectionMode.Full, so this refresh requests full
            // detection regardless of any earlier lighter refresh.
            return Owner.RefreshAsync(false, global::PrideRen.Core.Models.MonitorDetectionMode.Full);
        }

        /// <summary>
        /// The fallback runs when no automation settings hook is registered. FallbackAction must be set
        /// whenever onOpenAutomationSettings can be null, because the chosen delegate is invoked directly.
        /// </summary>
        internal void OpenAutomationSettings()
        {
            (Owner.onOpenAutomationSettings ?? FallbackAction)();
        }

        internal void ShowDiagnosticLog()
        {
            // With no diagnostic-log hook registered, the null-conditional call makes this a
            // silent no-op.
            Owner.onShowDiagnosticLog?.Invoke();
        }

        internal bool CanShowDiagnosticLog()
        {
            // Paired with ShowDiagnosticLog as its can-execute check, so a command bound to both
            // stays disabled while the hook is null.
            return !(Owner.onShowDiagnosticLog == null);
        }

        internal void ResetStatus()
        {
            // The revision is incremented atomically, so a concurrent increment from another
            // thread is not lost; it happens before Status and IsStatusError are cleared.
            Interlocked.Increment(ref Owner.overlayRevision);
            Owner.Status = string.Empty;
            Owner.IsStatusError = false;
        }

        internal bool GetCanSynchronizeBrightness()
        {
            return Owner.CanSynchronizeBrightness;
        }

        internal bool GetCanToggleChill()
        {
            return Owner.CanToggleChill;
        }

        internal System.Threading.Tasks.Task ToggleFocusTask()
        {
            // Always calls ToggleFocusAsync with a null argument.
            return Owner.ToggleFocusAsync(null);
        }

        internal bool GetCanToggleFocus()
        {
            return Owner.CanToggleFocus;
        }

        internal bool HasUpdateInstallerReady()
        {
            // True only when an update is known and no install is already running; HasUpdateTarget
            // below drops the second condition.
            return Owner.availableUpdate != null && !Owner.IsUpdateInstalling;
        }

        internal bool HasUpdateTarget()
        {
            return Owner.availableUpdate != null;
        }
    }

    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Count enumerates the whole group; the result is true only for exactly one element, so an
        /// empty or duplicate group is rejected.
        /// </summary>
        internal bool HasSingleSnapshot(global::System.Linq.IGrouping<string, global::PrideRen.Core.Models.WindowsDisplayTopologyTarget> group)
        {
            return global::System.Linq.Enumerable.Count<global::PrideRen.Core.Models.WindowsDisplayTopologyTarget>(group) == 1;
        }

        /// <summary>
        /// Despite its name, this returns the group's only element rather than its key;
        /// Enumerable.Single throws if the group is empty or holds more than one target.
        /// </summary>
        internal global::PrideRen.Core.Models.WindowsDisplayTopologyTarget GroupKey(global::System.Linq.IGrouping<string, global::PrideRen.Core.Models.WindowsDisplayTopologyTarget> group)
        {
            return global::System.Linq.Enumerable.Single<global::PrideRen.Core.Models.WindowsDisplayTopologyTarget>(group);
        }

        internal string TargetMonitorId(global::PrideRen.Core.Models.WindowsDisplayTopologyTarget target)
        {
            return target.MonitorId;
        }

        internal string ProfileStableId(global::PrideRen.Core.Models.MonitorProfile profile)
        {
            return profile.StableId;
        }

        internal string ProfileDisplayName(global::PrideRen.Core.Models.MonitorProfile profile)
        {
            // Falls back from CustomName to LastKnownFriendlyName to StableId; for example, with
            // CustomName null and LastKnownFriendlyName "Desk" the result is "Desk". Only null
            // falls through, so an empty custom name is returned as is.
            return profile.CustomName ?? profile.LastKnownFriendlyName ?? profile.StableId;
        }

        internal bool IsMonitorKeyWrite(global::PrideRen.Core.Models.ResolvedPresetWrite write)
        {
            // A write counts as a monitor key write only when it is a Vcp setting and names a
            // monitor; a Vcp write with a null MonitorId is excluded.
            return write.Key.Kind == global::PrideRen.Core.Models.SettingKind.Vcp && write.MonitorId != null;
        }

        internal string WriteMonitorId(global::PrideRen.Core.Models.ResolvedPresetWrite write)
        {
            return write.MonitorId;
        }

        /// <summary>
        /// Both Brightness and SoftwareGamma writes count as brightness writes, and either must
        /// also carry a MonitorId; a Vcp write is false here even with a monitor id.
        /// </summary>
        internal bool IsBrightnessWrite(global::PrideRen.Core.Models.ResolvedPresetWrite write)
        {
            global::PrideRen.Core.Models.SettingKind kind = write.Key.Kind;
            bool isBrightnessWrite;
            // Any kind other than the two brightness kinds short-circuits to false without looking
            // at MonitorId.
            if (kind != global::PrideRen.Core.Models.SettingKind.Brightness && kind != global::PrideRen.Core.Models.SettingKind.SoftwareGamma)
            {
                isBrightnessWrite = false;
            }
            else
            {
                isBrightnessWrite = write.MonitorId != null;
            }
            return isBrightnessWrite;
        }

        internal string WriteTargetMonitorId(global::PrideRen.Core.Models.ResolvedPresetWrite write)
        {
            return write.MonitorId;
        }

        internal bool IsInputFailure(global::PrideRen.Core.Models.PresetInputApplicationResult result)
        {
            // Inspects the nested Result, not the input result object itself.
            return !result.Result.IsSuccess;
        }

        internal global::System.Threading.Tasks.Task ApplyFocusAsync(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            // Despite its name, this only returns the monitor's software gamma probe task.
            return monitor.EnsureSoftwareGammaProbe();
        }

        internal bool IsFailure(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            // IsFailure, IsUnsuccessful, HasNotSucceeded, IsRejected and IsUnsuccessfulResult all
            // perform this same negated IsSuccess test.
            return !result.IsSuccess;
        }

        internal bool IsPlacementBlocked(global::PrideRen.Core.Services.WindowPlacementResult result)
        {
            // A Skipped placement counts as blocked; Success and Partial are tested separately by
            // IsPlacementOk and IsPlacementPending.
            return result.Status == global::PrideRen.Core.Services.WindowPlacementResultStatus.Skipped;
        }

        internal bool IsSuccess(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return result.IsSuccess;
        }

        internal bool IsPlacementOk(global::PrideRen.Core.Services.WindowPlacementResult result)
        {
            return result.Status == global::PrideRen.Core.Services.WindowPlacementResultStatus.Success;
        }

        internal bool IsPlacementPending(global::PrideRen.Core.Services.WindowPlacementResult result)
        {
            return result.Status == global::PrideRen.Core.Services.WindowPlacementResultStatus.Partial;
        }

        internal bool HasDisplayPath(global::PrideRen.Core.Models.MonitorSnapshot snapshot)
        {
            // A display path that is null, empty or only whitespace is treated as missing.
            return !string.IsNullOrWhiteSpace(snapshot.Identity.DisplayPath);
        }

        internal string SnapshotStableId(global::PrideRen.Core.Models.MonitorSnapshot snapshot)
        {
            return snapshot.Identity.StableId;
        }
        internal bool HasSingleSnapshot(global::System.Linq.IGrouping<string, global::PrideRen.Core.Models.MonitorSnapshot> group)
        {
            return global::System.Linq.Enumerable.Count<global::PrideRen.Core.Models.MonitorSnapshot>(group) == 1;
        }

        internal string GroupKey(global::System.Linq.IGrouping<string, global::PrideRen.Core.Models.MonitorSnapshot> group)
        {
            return group.Key;
        }

        internal string SingleDisplayPath(global::System.Linq.IGrouping<string, global::PrideRen.Core.Models.MonitorSnapshot> group)
        {
            // Enumerable.Single throws unless the group holds exactly one snapshot, so this is
            // valid only for groups that pass HasSingleSnapshot.
            return global::System.Linq.Enumerable.Single<global::PrideRen.Core.Models.MonitorSnapshot>(group).Identity.DisplayPath;
        }

        internal bool IsAvailable(global::PrideRen.Core.Models.WindowsDisplayTopologyTarget target)
        {
            // Only InactiveAvailable targets pass; this does not check IsActive or any allowed-id
            // list, unlike PresetApplyContext.IsInactiveAvailableTarget.
            return target.Availability == global::PrideRen.Core.Models.WindowsDisplayTopologyAvailability.InactiveAvailable;
        }

        internal bool CanBringBackDisplay(global::PrideRen.App.ViewModels.InactiveWindowsDisplayViewModel display)
        {
            return display.CanBringBack;
        }

        internal bool IsSendableToOtherPc(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return monitor.CanSendToOtherPc;
        }

        internal bool IsUnsuccessful(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return !result.IsSuccess;
        }

        internal bool HasNotSucceeded(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return !result.IsSuccess;
        }

        internal bool IsRejected(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return !result.IsSuccess;
        }

        internal global::PrideRen.Core.Models.MonitorSnapshot WithInputSources(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            // The with expressions build a new snapshot and a new capabilities value, leaving
            // monitor.Snapshot unchanged.
            return monitor.Snapshot with
            {
                Capabilities = monitor.Snapshot.Capabilities with
                {
                    SupportsInputSource = monitor.SupportsInput,
                    InputSources = global::System.Linq.Enumerable.ToArray(monitor.Inputs)
                }
            };
        }

        internal bool IsSucceeded(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return result.IsSuccess;
        }

        internal bool IsSuccessful(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return result.IsSuccess;
        }

        internal string GetMessage(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return result.Message;
        }

        /// <summary>
        /// The (element, index) signature fits the indexed overload of Enumerable.Select, pairing
        /// each write with its position.
        /// </summary>
        internal (global::PrideRen.Core.Models.ResolvedPresetWrite, int) PairWriteWithIndex(global::PrideRen.Core.Models.ResolvedPresetWrite write, int index)
        {
            return (write, index);
        }

        internal bool IsBrightnessAdjustable(global::PrideRen.Core.Services.ChillBrightnessTarget target)
        {
            // A target qualifies only when it is both powered on and supports brightness;
            // CanAdjustBrightness and IsPoweredAndAdjustable apply the identical test.
            return target.IsPoweredOn && target.SupportsBrightness;
        }

        internal bool IsUnsuccessfulResult(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return !result.IsSuccess;
        }

        internal bool WasApplied(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            return result.WasApplied;
        }

        internal bool CanAdjustBrightness(global::PrideRen.Core.Services.ChillBrightnessTarget target)
        {
            return target.IsPoweredOn && target.SupportsBrightness;
        }

        internal bool IsKeyActive(global::PrideRen.Core.Models.StateLayerKeyState state)
        {
            // Any one of three conditions is enough: the key is effective, is controlled, or its
            // last apply status is Applied.
            return state.IsEffective || state.IsControlled || state.ApplyStatus == global::PrideRen.Core.Models.StateLayerApplyStatus.Applied;
        }
        internal global::System.ValueTuple<global::System.Guid, string> GuidKeyPair(global::System.Collections.Generic.KeyValuePair<string, global::PrideRen.App.ViewModels.MainViewModel.ActiveLayer> entry)
        {
            // Turns an active-layer entry into (LayerId, key) so it has the same (Guid, string)
            // shape as the overload below.
            return (entry.Value.LayerId, entry.Key);
        }

        internal (global::System.Guid, string) GuidKeyPair(global::System.Collections.Generic.KeyValuePair<global::System.Guid, string> entry)
        {
            // Keeps key and value in order, giving the same tuple shape as the ActiveLayer
            // overload above.
            return (entry.Key, entry.Value);
        }

        internal global::System.Guid PairLayerId((global::System.Guid, string) pair)
        {
            return pair.Item1;
        }

        internal string LayerKeyName(global::System.Collections.Generic.KeyValuePair<string, global::PrideRen.App.ViewModels.MainViewModel.ActiveLayer> entry)
        {
            return entry.Key;
        }

        internal bool IsPoweredAndAdjustable(global::PrideRen.Core.Services.ChillBrightnessTarget target)
        {
            return target.IsPoweredOn && target.SupportsBrightness;
        }

        internal string ChillTargetMonitorId(global::PrideRen.Core.Services.ChillBrightnessTarget target)
        {
            return target.MonitorId;
        }

        internal bool IsRestorable(global::PrideRen.Core.Models.StateLayerRestoreKeyResult result)
        {
            // Both conditions are required: the status must be Restored and the boxed baseline
            // must be a uint, so a null or differently typed baseline fails.
            return result.Status == global::PrideRen.Core.Models.StateLayerRestoreStatus.Restored && result.BaselineValue is uint;
        }

        internal bool HasBrightnessSupport(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return monitor.SupportsBrightness;
        }

        /// <summary>
        /// Despite sharing a name with the overload above, this returns whether the third element's
        /// result was applied.
        /// </summary>
        internal bool PairLayerId((global::PrideRen.App.ViewModels.MonitorItemViewModel, uint, global::PrideRen.Core.Models.MonitorOperationResult) item)
        {
            return item.Item3.WasApplied;
        }

        internal bool ItemApplyFailed((global::PrideRen.App.ViewModels.MonitorItemViewModel, uint, global::PrideRen.Core.Models.MonitorOperationResult) item)
        {
            // Tests the third element's IsSuccess, so an item can be unapplied without counting as
            // failed.
            return !item.Item3.IsSuccess;
        }

        internal int PresetOrder(global::PrideRen.Core.Models.Preset preset)
        {
            return preset.Order;
        }

        internal global::PrideRen.Core.Models.MonitorSnapshot ItemSnapshot(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return monitor.Snapshot;
        }

        internal bool IsBrightnessReady(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            // IsBrightnessReady, IsAdjustableAndOn and IsAdjustableWhilePowered all require
            // brightness support and power on together.
            return monitor.SupportsBrightness && monitor.IsPowerOn;
        }

        internal bool IsAdjustableAndOn(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return monitor.SupportsBrightness && monitor.IsPowerOn;
        }

        internal bool IsAdjustableWhilePowered(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return monitor.SupportsBrightness && monitor.IsPowerOn;
        }

        internal bool IsPrimaryItem(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return monitor.IsPrimary;
        }
    }

    /// <summary>
    /// Holds one named step and the owner so layer actions can be run and followed by a refresh of
    /// the active layer list.
    /// </summary>
    private sealed class ActiveLayerClosure
    {
        public async global::System.Threading.Tasks.Task RunStepAsync()
        {
            // The refresh runs only after the step's task finishes, so it sees the step's effects;
            // if the step throws, the refresh is skipped and the exception propagates.
            await Step.Item2();
            Owner.RefreshActiveLayers();
        }

        internal void RunStepAndRefresh()
        {
            // Runs the withdraw hook synchronously, then refreshes the active layers.
            Owner.onWithdrawApplicationLayer();
            Owner.RefreshActiveLayers();
        }

        public (string, global::System.Func<global::System.Threading.Tasks.Task>) Step;

        public global::PrideRen.App.ViewModels.MainViewModel Owner;
    }

    /// <summary>
    /// Signature and PresetIds must be assigned before these predicates run.
    /// </summary>
    private sealed class AutomationMatcher
    {
        public string Signature;

        public global::System.Collections.Generic.HashSet<global::System.Guid> PresetIds;

        internal bool MatchesSignatureAutomation(global::PrideRen.Core.Models.Automation automation)
        {
            // A match needs a non-null, enabled automation with a preset id and a display-set
            // trigger that carries a non-empty signature; any other trigger type returns false.
            if (automation is not null && automation.IsEnabled && automation.PresetId.HasValue && automation.Trigger is global::PrideRen.Core.Models.DisplaySetAutomationTrigger trigger && !string.IsNullOrEmpty(trigger.Signature))
            {
                // The ordinal comparison is case-sensitive, so signatures that differ only in
                // letter case do not match.
                return string.Equals(trigger.Signature, Signature, global::System.StringComparison.Ordinal);
            }
            return false;
        }

        internal bool IsPresetInSet(global::PrideRen.Core.Models.Preset preset)
        {
            return PresetIds.Contains(preset.Id);
        }
    }

    /// <summary>
    /// Shares one snapshot batch among several steps; SnapshotArray, and for some steps
    /// SnapshotsById, OrderByStableId and Owner, must be set before the corresponding method runs.
    /// </summary>
    private sealed class SnapshotPipeline
    {
        internal global::PrideRen.Core.Models.MonitorSnapshot StabilizeSnapshot(global::PrideRen.Core.Models.MonitorSnapshot snapshot)
        {
            // Looks up the earlier snapshot with the same stable id; GetValueOrDefault yields null
            // when none exists, and that null is passed to StabilizeFallback.
            return global::PrideRen.Core.Services.MonitorInputSourceResolver.StabilizeFallback(snapshot, SnapshotsById.GetValueOrDefault(snapshot.Identity.StableId));
        }

        internal void ApplyStabilized()
        {
            // Hands the owner the whole array together with the stable-id order map.
            Owner.ApplySnapshots(SnapshotArray, OrderByStableId);
        }

        internal void StartFetch()
        {
            // The task is only stored, not awaited; a caller has to await ResultTask to observe
            // its completion or failure.
            ResultTask = Owner.ReconcileLayerTopologyAsync(SnapshotArray);
        }

        internal void UpdateHashSet()
        {
            // Replaces selectedKeys with a new case-insensitive set of snapshot stable ids instead
            // of changing the old set, so duplicate ids collapse into one entry and holders of the
            // old set still see its old contents.
            Owner.selectedKeys = global::System.Linq.Enumerable.ToHashSet<string>(global::System.Linq.Enumerable.Select<global::PrideRen.Core.Models.MonitorSnapshot, string>(SnapshotArray, global::PrideRen.App.ViewModels.MainViewModel.DelegateCache.DelegateFactory.SnapshotStableId), global::System.StringComparer.OrdinalIgnoreCase);
        }

        internal void ApplySnapshots()
        {
            Owner.ApplyTopologySignature(SnapshotArray);
        }

        internal void StartSnapshotRun()
        {
            // Like StartFetch, this stores the hook's task in PostTask without awaiting it.
            PostTask = Owner.onSnapshotsUpdated(SnapshotArray);
        }

        public global::PrideRen.App.ViewModels.MainViewModel Owner;

        public global::System.Collections.Generic.Dictionary<string, global::PrideRen.Core.Models.MonitorSnapshot> SnapshotsById;

        public global::PrideRen.Core.Models.MonitorSnapshot[] SnapshotArray;

        public global::System.Collections.Generic.Dictionary<string, int> OrderByStableId;

        public global::System.Threading.Tasks.Task ResultTask;

        public global::System.Threading.Tasks.Task PostTask;
    }

    private sealed class BrightnessSyncRunner
    {
        /// <summary>
        /// Waits for the pending sync, then reapplies chill brightness on the UI thread and reports
        /// partial failures in the status.
        /// </summary>
        public async global::System.Threading.Tasks.Task RunSyncAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method resume on a thread-pool
                // thread, which is why the dispatcher access check follows.
                await SyncTask.ConfigureAwait(false);
            }
            catch (global::System.Exception ex)
            {
                // A failed sync is only logged; execution continues to the reapply step.
                Owner.localLog.Error(global::Resources.UiStrings.arp(), global::Resources.UiStrings.avP(), ex);
            }
            // Stops before touching the UI or status once the owner is shutting down.
            if (Owner.IsShuttingDown())
            {
                return;
            }
            try
            {
                // When a WPF application exists and this thread lacks dispatcher access, the
                // reapply is marshalled to the dispatcher; with no application, or on the UI
                // thread already, it runs directly below.
                if (global::System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
                {
                    // InvokeAsync returns an operation whose task wraps the inner reapply task;
                    // Unwrap awaits that inner task so the ChillBrightnessChangeResult is
                    // obtained.
                    global::PrideRen.Core.Services.ChillBrightnessChangeResult result = await dispatcher.InvokeAsync(() => Owner.ReapplyChillAsync(Owner.cancellationSource.Token)).Task.Unwrap();
                    // Status is set only when at least one target failed, passing the applied
                    // count and the total result count.
                    if (result.FailureCount > 0)
                    {
                        Owner.SetStatus(global::App.Desktop.Localizer.Get(global::Resources.UiStrings.DY(), result.AppliedCount, result.Results.Count), true, false);
                    }
                }
                else
                {
                    global::PrideRen.Core.Services.ChillBrightnessChangeResult result =
                        await Owner.ReapplyChillAsync(Owner.cancellationSource.Token);
                    if (result.FailureCount > 0)
                    {
                        Owner.SetStatus(global::App.Desktop.Localizer.Get(global::Resources.UiStrings.DY(), result.AppliedCount, result.Results.Count), true, false);
                    }
                }
            }
            catch (global::System.OperationCanceledException) when (Owner.IsShuttingDown())
            {
            }
            catch (global::System.Exception ex)
            {
                // Any other failure is both logged and shown; cancellation during shutdown is
                // swallowed by the clause above, while cancellation at other times lands here.
                Owner.localLog.Error(global::Resources.UiStrings.arp(), global::Resources.UiStrings.avp(), ex);
                Owner.SetStatus(ex.Message, true, false);
            }
        }

        public global::System.Threading.Tasks.Task SyncTask;

        public global::PrideRen.App.ViewModels.MainViewModel Owner;
    }

    private sealed class SnapshotProfileFilter
    {
        public global::PrideRen.Core.Models.MonitorSnapshot Snapshot;

        internal bool MatchesSnapshotProfile(global::PrideRen.Core.Models.MonitorProfile profile)
        {
            // Compares stable ids case-insensitively, so "ABC" and "abc" name the same profile.
            return string.Equals(profile.StableId, Snapshot.Identity.StableId, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class MonitorClosure
    {
        public global::PrideRen.Core.Models.MonitorSnapshot Snapshot;

        internal bool MatchesSnapshotProfileById(global::PrideRen.Core.Models.MonitorProfile profile)
        {
            return string.Equals(profile.StableId, Snapshot.Identity.StableId, global::System.StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesSnapshotItem(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            // Uses the same case-insensitive comparison against the view model id as the profile
            // match above.
            return string.Equals(monitor.Id, Snapshot.Identity.StableId, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Writes a restored brightness back into the matching monitor profile and starts the sync
    /// hook; StableId, Brightness and Owner must be set first.
    /// </summary>
    private sealed class BrightnessRestoreWriter
    {
        public global::PrideRen.App.ViewModels.MainViewModel Owner;

        public string StableId;

        public uint Brightness;

        public global::System.Threading.Tasks.Task RefreshTask;

        public global::System.Func<global::PrideRen.Core.Models.MonitorProfile, bool> ProfileFilter;

        internal void ApplyBrightnessToProfile()
        {
            // The predicate is created on first use and cached in ProfileFilter, so later calls
            // reuse it; only the first profile whose stable id matches case-insensitively is
            // updated.
            var profile = Owner.Settings.Monitors.FirstOrDefault(ProfileFilter ?? (ProfileFilter = this.MatchesStableId));
            if (profile == null)
            {
                // With no matching profile the method returns without changing settings, and
                // RefreshTask keeps its prior value.
                return;
            }

            profile.LastKnownBrightness = Brightness;
            if (Owner.onSyncModeChanged != null)
            {
                // RefreshTask stays null when no sync hook is registered, so callers have to allow
                // for a null task.
                RefreshTask = Owner.onSyncModeChanged();
            }
        }

        internal bool MatchesStableId(global::PrideRen.Core.Models.MonitorProfile profile)
        {
            return string.Equals(profile.StableId, StableId, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class VisibleMonitorFilter
    {
        /// <summary>
        /// IdSet must be assigned before use; whether matching ignores case depends on the comparer
        /// of the set supplied.
        /// </summary>
        public global::System.Collections.Generic.HashSet<string> IdSet;

        internal bool IsVisibleId(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return IdSet.Contains(monitor.Id);
        }
    }

    private sealed class MonitorResultFilter
    {
        public global::PrideRen.Core.Models.MonitorOperationResult Result;

        internal bool MatchesResultMonitor(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            // Matches the monitor named by the captured result, ignoring case.
            return string.Equals(monitor.Id, Result.MonitorId, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class PresetApplyScope
    {
        public global::PrideRen.App.ViewModels.MainViewModel Owner;

        public global::App.Desktop.SerialTaskQueue.WorkToken Gate;

        internal bool IsNotInSet(string monitorId)
        {
            // Reads owner.selectedKeys at call time, so it sees whichever set
            // SnapshotPipeline.UpdateHashSet most recently installed, along with that set's
            // case-insensitive comparer.
            return !Owner.selectedKeys.Contains(monitorId);
        }

        internal bool RunGate()
        {
            // Returns the work token's IsCurrent, checked each time this predicate is invoked.
            return Gate.IsCurrent;
        }

        internal global::PrideRen.Core.Models.PresetAppliedKeySnapshot CreateKeySnapshot(global::PrideRen.App.ViewModels.MainViewModel.MonitorKeyEntry entry)
        {
            // The last journal entry for the key is taken when the journal exists; with no
            // journal, the snapshot records null for it.
            return new global::PrideRen.Core.Models.PresetAppliedKeySnapshot(entry.Key, entry.DesiredValue, entry.Before, Owner.writeJournal?.Last(entry.Key));
        }
    }

    private sealed class PresetApplyContext
    {
        public string[] AllowedIds;

        public global::System.Collections.Generic.HashSet<string> IdSet;

        public global::System.Collections.Generic.Dictionary<string, string> NameByMonitorId;

        internal bool IsInactiveAvailableTarget(global::PrideRen.Core.Models.WindowsDisplayTopologyTarget target)
        {
            // A target passes only if it is inactive, marked InactiveAvailable and its monitor id
            // appears in AllowedIds, compared case-insensitively.
            return !target.IsActive && target.Availability == global::PrideRen.Core.Models.WindowsDisplayTopologyAvailability.InactiveAvailable && global::System.MemoryExtensions.Contains(AllowedIds, target.MonitorId, global::System.StringComparer.OrdinalIgnoreCase);
        }

        internal bool IsInIdSet(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            return IdSet.Contains(monitor.Id);
        }

        internal string DescribeResult(global::PrideRen.Core.Models.MonitorOperationResult result)
        {
            // The message is prefixed with the monitor's name, resolved through NameByMonitorId,
            // and a separator string.
            return global::PrideRen.App.ViewModels.MainViewModel.GetMonitorName(result.MonitorId, NameByMonitorId) + global::Resources.UiStrings.aus() + result.Message;
        }
    }

    private sealed class InputResultMatcher
    {
        public global::PrideRen.Core.Models.PresetInputApplicationResult Result;

        internal bool MatchesPresetResult(global::PrideRen.App.ViewModels.MonitorItemViewModel monitor)
        {
            // Matches the monitor named by the captured input result, ignoring case.
            return string.Equals(monitor.Id, Result.MonitorId, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class DisableMonitorMatcher
    {
        public string MonitorId;

        internal bool MatchesPresetMonitorId(global::PrideRen.Core.Models.PresetInputApplicationResult result)
        {
            // Selects input results for the captured monitor id, ignoring case.
            return string.Equals(result.MonitorId, MonitorId, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TopologyRefresher
    {
        public global::PrideRen.App.ViewModels.MainViewModel Owner;

        public global::PrideRen.Core.Models.WindowsDisplayTopologyInventory Inventory;

        /// <summary>
        /// Sets each monitor's topology availability from Inventory, then rebuilds the list of
        /// inactive displays that can be re-enabled.
        /// </summary>
        internal void RefreshTopology()
        {
            Owner.isPresetApplying = true;
            foreach (MonitorItemViewModel monitor in Owner.Monitors)
            {
                MonitorTopologyBinding binding = new MonitorTopologyBinding();
                binding.Monitor = monitor;
                var target = Inventory.Targets.FirstOrDefault(binding.MatchesMonitorId);
                // A monitor with no matching inventory target is marked Unavailable rather than
                // keeping its previous availability.
                binding.Monitor.SetWindowsTopologyAvailability(target?.Availability ??
                                                       PrideRen.Core.Models.
                                                       WindowsDisplayTopologyAvailability.Unavailable);
            }
            // The list is cleared and rebuilt in full, so displays that are no longer
            // InactiveAvailable drop out.
            Owner.InactiveWindowsDisplays.Clear();
            foreach (var candidate in Inventory.Targets.Where(candidate =>
                         candidate.Availability ==
                         global::PrideRen.Core.Models.WindowsDisplayTopologyAvailability.InactiveAvailable))
            {
                ProfileTargetMatcher matcher = new ProfileTargetMatcher();
                matcher.Target = candidate;
                var profile = Owner.Settings.Monitors.FirstOrDefault(matcher.MatchesStableId);
                // A missing profile or a profile without a return input code yields null, and then
                // no formatted code is produced either.
                byte? displayReturnInputCode = profile?.KvmReturnInputCode;
                string? canonicalHexCode = displayReturnInputCode is byte code
                    ? MainViewModel.FormatInputValue(profile, code)
                    : null;
                // Each entry receives the owner's enable and bring-back methods as callbacks along
                // with the target's id and display name.
                Owner.InactiveWindowsDisplays.Add(new InactiveWindowsDisplayViewModel(
                    matcher.Target.MonitorId,
                    matcher.Target.DisplayName,
                    Owner.EnableWindowsDisplayAsync,
                    displayReturnInputCode,
                    canonicalHexCode,
                    Owner.BringBackDisplayFromOtherPcAsync));
            }
            // Raised once after the rebuild rather than once per added display.
            Owner.Raise(global::Resources.UiStrings.aVN());
        }
    }

    private sealed partial class MonitorTopologyBinding
    {
        public MonitorItemViewModel Monitor;
    }
}
