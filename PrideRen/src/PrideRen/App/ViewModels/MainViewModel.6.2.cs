/*
 * Handles monitor value writes, monitor detection refreshes, Windows display topology state,
 * primary display changes, update installation and theme toggling. Writes run inside a pushed
 * write-origin scope, go through the queued writer, then pause for the configured command delay.
 * Refreshes are serialized by refreshGate and stamped with a version. Each refresh detects
 * monitors, merges them with the previous list, optionally applies a preset and persists the
 * snapshots, then refreshes topology state. The topology step shares the topologyRefreshPending
 * flag with the refresh logic, so a successful topology read lets later non-quick refreshes skip
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Adapters;
using PrideRen.App.Behaviors;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.App.Mvvm;
using PrideRen.App.Services;
using PrideRen.App.SystemServices;
using PrideRen.App.ViewModels;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Cancellation is checked before the origin is pushed. The using declaration keeps the origin
    /// scope alive until the method returns, which includes the command delay.
    /// </summary>
    private async Task<MonitorOperationResult> WriteMonitorValueAsync(WriteKey key, object? value, PresetTransition? transition, WriteOrigin origin, StateLayerWriteContext? writeContext, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using IDisposable _ = WriteOriginContext.Push(origin);
        MonitorOperationResult result = await WriteMonitorValueQueued(key, value, transition, writeContext, cancellationToken);
        if (Settings.CommandDelayMilliseconds > 0)
        {
            // The delay uses CancellationToken.None, so a cancelled caller still waits out the
            // full pause before the result is returned.
            await stateLayerDelayFunc(TimeSpan.FromMilliseconds(Settings.CommandDelayMilliseconds), CancellationToken.None);
        }
        return result;
    }

    /// <summary>
    /// The completion's version number is discarded; only the result reaches the caller.
    /// </summary>
    public async Task<MonitorRefreshResult> RefreshAsync(bool force, MonitorDetectionMode detectionMode)
    {
        return (await RefreshMonitorsInternal(force, detectionMode)).Result;
    }

    private async Task<MonitorRefreshCompletion> RefreshMonitorsCoreAsync(bool silentRefresh, MonitorDetectionMode detectionMode, CancellationToken cancellationToken)
    {
        // The wait sits outside the try block. If it is cancelled, the gate was never taken and
        // finally never runs to release it.
        await refreshGate.WaitAsync(cancellationToken);
        // The version is taken inside the gate, so each serialized refresh gets the next, higher
        // number.
        long version = ++lastActivityTicks;
        IsDetecting = true;
        if (!silentRefresh)
        {
            IsBusy = true;
            SetStatus(Localizer.Translate("Main.DetectingMonitors"), general: false);
        }
        MonitorRefreshResult monitorRefreshResult = MonitorRefreshResult.Failed;
        try
        {
            // Colors are captured before detection so SyncDetectedMonitors can carry them over.
            // Ids that repeat, ignoring case, make ToDictionary throw, and that is reported
            // through the general error handler below.
            Dictionary<string, int> indexColors = Monitors.ToDictionary((MonitorItemViewModel item) => item.Id, (MonitorItemViewModel item) => item.OldIndexColor, StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<MonitorSnapshot> detected = await discoveryService.DetectAsync(detectionMode, cancellationToken);
            Dictionary<string, MonitorSnapshot> previousSnapshots = Monitors.ToDictionary((MonitorItemViewModel item) => item.Id, (MonitorItemViewModel item) => item.Snapshot, StringComparer.OrdinalIgnoreCase);
            // DebugBrightness takes the previous item's CurrentBrightness when the Id matched,
            // otherwise the new reading. For example, if monitor A was at 70 and now reports 50,
            // its DebugBrightness is 70.
            MonitorSnapshot[] snapshots = detected.Select((MonitorSnapshot snapshot) => snapshot with
                {
                    DebugBrightness = (int)(previousSnapshots.TryGetValue(snapshot.Id, out MonitorSnapshot value) ? value.CurrentBrightness : snapshot.CurrentBrightness)
                }).ToArray();
            SyncDetectedMonitors(snapshots, indexColors);
            monitorKeySet = snapshots.Select((MonitorSnapshot snapshot) => snapshot.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty detection counts as NoMonitors, not Failed.
            monitorRefreshResult = ((snapshots.Length == 0) ? MonitorRefreshResult.NoMonitors : MonitorRefreshResult.Succeeded);
            if (!silentRefresh && detectionMode == MonitorDetectionMode.Quick)
            {
                // The automation preset is applied only on a visible quick detection.
                ApplyAutomationPresetForTopology(snapshots);
            }
            if (persistSnapshotsCallback != null)
            {
                await persistSnapshotsCallback(snapshots);
            }
            // RefreshMonitorStatesAsync sets topologyRefreshPending on success, so after that,
            // non-quick refreshes skip the topology read until a failure clears the flag.
            if (!topologyRefreshPending || detectionMode == MonitorDetectionMode.Quick)
            {
                await RefreshMonitorStatesAsync(cancellationToken);
            }
            if (!silentRefresh)
            {
                SetStatus((snapshots.Length == 0) ? Localizer.Translate("Main.NoMonitorsFound") : Localizer.TranslateFormat("Main.DetectedMonitorsCount", new object[] { snapshots.Length }), general: true);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the finally block still resets the flags and releases the gate, but
            // no completion is raised.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors leave the result as Failed, and the completion is still raised below.
            localLog.Error("Main.DetectionFailed", StringTable.LoadString3978(), ex);
            SetStatus(ex.Message, general: true);
        }
        finally
        {
            IsDetecting = false;
            if (!silentRefresh)
            {
                IsBusy = false;
            }
            // The gate is released in finally so that a failed refresh cannot block later
            // refreshes.
            refreshGate.Release();
        }
        MonitorRefreshCompletion monitorRefreshCompletion = new MonitorRefreshCompletion(monitorRefreshResult, version);
        // The completion is raised for Succeeded, NoMonitors and Failed results alike.
        RaiseLiveRefreshCompleted(monitorRefreshCompletion);
        return monitorRefreshCompletion;
    }

    private async Task RefreshMonitorStatesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The inventory is requested for the configured profiles, not for the detected list.
            WindowsDisplayTopologyInventory inventory = await windowsTopologyService.GetInventoryAsync(Settings.Monitors, cancellationToken);
            topologyRefreshPending = true;
            foreach (MonitorItemViewModel monitor in Monitors)
            {
                WindowsDisplayTopologyTarget windowsDisplayTopologyTarget = inventory.Targets.FirstOrDefault((WindowsDisplayTopologyTarget target) => string.Equals(target.MonitorId, monitor.Id, StringComparison.OrdinalIgnoreCase));
                // A monitor with no matching target, compared ignoring case, gets NotPersisted.
                monitor.SetWindowsTopologyAvailability(windowsDisplayTopologyTarget?.Availability ?? WindowsDisplayTopologyAvailability.NotPersisted);
            }
            // The inactive list is rebuilt from scratch on each successful read.
            InactiveWindowsDisplays.Clear();
            foreach (WindowsDisplayTopologyTarget item in inventory.Targets.Where((WindowsDisplayTopologyTarget target) => target.IsInactiveInCurrentTopology))
            {
                InactiveWindowsDisplays.Add(new InactiveWindowsDisplayViewModel(item.MonitorId, item.DisplayName, EnableWindowsDisplayAsync));
            }
            Raise("HasInactiveWindowsDisplays");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Clearing the flag makes the next refresh retry the topology read. Every monitor
            // falls back to NotPersisted, and no inactive displays are shown.
            topologyRefreshPending = false;
            foreach (MonitorItemViewModel monitor2 in Monitors)
            {
                monitor2.SetWindowsTopologyAvailability(WindowsDisplayTopologyAvailability.NotPersisted);
            }
            InactiveWindowsDisplays.Clear();
            Raise("HasInactiveWindowsDisplays");
            localLog.Error(StringTable.LoadString3976(), StringTable.LoadString3977(), ex);
        }
    }

    /// <summary>
    /// This only updates the stored profile value and persists settings. An unknown monitor id does
    /// nothing.
    /// </summary>
    private async Task SetMonitorBrightnessAsync(string monitorId, uint brightness)
    {
        MonitorProfile? profile = Settings.Monitors.FirstOrDefault((MonitorProfile item) => string.Equals(item.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
        {
            return;
        }
        profile.LastKnownBrightness = brightness;
        if (persistSettingsCallback != null)
        {
            await persistSettingsCallback();
        }
    }

    private async Task RunUpdateActionAsync()
    {
        if (availableUpdate == null)
        {
            return;
        }
        if (!CanAutoInstallUpdate)
        {
            OpenUpdatePage();
            return;
        }
        // Progress<T> captures the current synchronization context at construction, so progress
        // callbacks post back to the thread that created it.
        Progress<UpdateInstallProgress> progress = new Progress<UpdateInstallProgress>(OnUpdateInstallProgress);
        try
        {
            updateErrorText = null;
            Raise("CanInstallUpdate");
            Raise("ShowInstallAction");
            // The app quits only after InstallAsync completes without throwing. Exceptions other
            // than UpdateInstallException propagate to the caller.
            await updateInstaller.InstallAsync(availableUpdate, progress, localLog, TerminateForInstall);
            quitForUpdateAction?.Invoke();
        }
        catch (UpdateInstallException ex)
        {
            // On failure the phase, error text, bound properties and the dismiss command state are
            // updated together.
            updatePhase = UpdatePhase.Failed;
            updateErrorText = ex.Message;
            Raise("IsInstallingUpdate");
            Raise("UpdatePhaseText");
            Raise("CanInstallUpdate");
            Raise("ShowInstallAction");
            DismissUpdateCommand.RaiseCanExecuteChanged();
            localLog.Error("Update.InstallFailed", StringTable.LoadString3979(), ex);
        }
    }

    private async Task SetAsPrimaryAsync(MonitorItemViewModel monitor)
    {
        if (monitor.IsPrimary)
        {
            SetStatus(Localizer.Translate("Main.MonitorAlreadyPrimary"), general: true);
            return;
        }
        IsBusy = true;
        SetStatus(Localizer.TranslateFormat("Main.SettingAsPrimary", new object[] { monitor.Name }), general: false);
        try
        {
            // All current snapshots are passed along with the target monitor.
            MonitorOperationResult result = await primaryDisplayService.SetPrimaryAsync(monitor.Snapshot, Monitors.Select((MonitorItemViewModel item) => item.Snapshot).ToArray());
            SetStatus(result.Message, general: true);
            if (!result.IsSuccess)
            {
                localLog.Error("Settings.PrimaryFailed", result.Message, result.Exception);
                return;
            }
            cachedLabel = monitor.Id;
            // The monitor id is recorded together with a time eight seconds from now.
            cachedSnapshotTime = DateTimeOffset.UtcNow.AddSeconds(8.0);
            SetSelectedMonitor(monitor.Id);
        }
        finally
        {
            // Busy is cleared on success, on a failed result and on an exception.
            IsBusy = false;
        }
    }

    private async Task ToggleWindowsThemeAsync()
    {
        if (windowsThemeService == null)
        {
            return;
        }
        try
        {
            // The toggle runs on the thread pool, and the theme is then read back rather than
            // assumed.
            await Task.Run(windowsThemeService.ToggleTheme);
            IsWindowsThemeLight = windowsThemeService.IsLightTheme();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            localLog.Error(StringTable.LoadString3980(), StringTable.LoadString3981(), ex);
        }
    }
}
