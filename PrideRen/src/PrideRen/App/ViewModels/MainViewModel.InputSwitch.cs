/*
 * Switches a monitor to a chosen input source and then applies a Windows display topology change
 * naming that monitor, reporting each stage through the status text. Before switching, it stores
 * the input the monitor previously showed as the KVM return input in the monitor's settings
 * profile and awaits the save callback. Once the input write is applied, it submits the topology
 * mutation and waits for a fast monitor refresh newer than the revision read just before that
 * mutation. It then reloads the topology inventory. Each failing stage returns early with the
 * operation results gathered so far, and IsApplyingWindowsTopology stays set for the whole run.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Desktop;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Forms = System.Windows.Forms;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    private async Task<PresetApplicationResult> ApplyInputAsync(MonitorItemViewModel monitor, InputSource input)
    {
        // Monitors that cannot be disabled in Windows get an empty result, with no status change
        // and no input write.
        if (!monitor.CanDisableInWindows)
            return BuildApplyResult(Guid.Empty, Array.Empty<MonitorOperationResult>(), Array.Empty<PresetInputApplicationResult>(), null);

        IsApplyingWindowsTopology = true;
        try
        {
            var logonUiMonitorName = monitor.Name;

            // Remember the input the monitor showed before this switch as its KVM return input.
            if (monitor.ConfirmedInputValue is { } returnCode && returnCode != input.Code)
            {
                // If the code is not among the monitor's listed inputs, the name is formatted from
                // the raw code using the matching profile, which may be null.
                var returnInputName = monitor.Inputs.FirstOrDefault(i => i.Code == returnCode)?.Name
                    ?? FormatInputValue(Settings.Monitors.FirstOrDefault(m => string.Equals(m.StableId, monitor.Id, StringComparison.OrdinalIgnoreCase)), returnCode);
                // Stays a completed task when no profile matches or no callback is set, so the
                // await below then finishes immediately.
                var returnInputSave = Task.CompletedTask;
                // The save is awaited only when TryRunTracked reports success.
                if (TryRunTracked(() =>
                    {
                        var profileForReturn = Settings.Monitors.FirstOrDefault(p => string.Equals(p.StableId, monitor.Id, StringComparison.OrdinalIgnoreCase));
                        if (profileForReturn is null) return;
                        profileForReturn.KvmReturnInputCode = returnCode;
                        profileForReturn.KvmReturnInputName = returnInputName;
                        if (onSyncModeChanged is not null)
                            returnInputSave = onSyncModeChanged();
                    }))
                    await returnInputSave;
            }

            SetStatus(Localizer.Get(UiStrings.InputSwitching(), new object[] { logonUiMonitorName, input.Name }), false, false);

            MonitorOperationResult setInputAsyncResult;
            // The User write origin covers only the input write, not the topology or refresh steps
            // that follow.
            using (WriteOriginContext.Push(WriteOrigin.User))
            {
                setInputAsyncResult = await monitorControlService
                    .SetInputAsync(monitor.Id, input.Code);
            }

            // A write that was not applied but still succeeded sets a non-error status and is not
            // logged.
            if (!setInputAsyncResult.WasApplied)
            {
                SetStatus(setInputAsyncResult.Message, true, !setInputAsyncResult.IsSuccess);
                if (!setInputAsyncResult.IsSuccess)
                    localLog.Error(
                        "MainViewModel",
                        $"{logonUiMonitorName}{UiStrings.InputSwitchLogArrow()}{input.Name}{UiStrings.InputSwitchLogSeparator()}{setInputAsyncResult.Message}",
                        setInputAsyncResult.Exception);

                return BuildApplyResult(Guid.Empty, [setInputAsyncResult], Array.Empty<PresetInputApplicationResult>(), null);
            }

            // The confirmed input is recorded before the topology step, so it stays set even if a
            // later stage fails.
            monitor.ApplyConfirmedInput(input.Code);

            // Read before the mutation so the wait below can recognise a refresh that happened
            // after it.
            var originalDetectionRevision = Volatile.Read(ref lastRefreshTicks);
            var topologyResult = await windowsTopologyService.ApplyAsync(
                    new WindowsDisplayTopologyMutation(Array.Empty<string>(), [monitor.Id], null),
                    GetTopologyProfiles());
            var topologyMonitorResult = topologyResult.Results.FirstOrDefault(item => !item.IsSuccess);

            // This stops on any failed item, or when nothing was applied and no monitor is
            // expected active. For example, Applied false with two expected active IDs and no
            // failed items continues.
            if (topologyMonitorResult is not null || (!topologyResult.Applied && topologyResult.ExpectedActiveMonitorIds.Count == 0))
            {
                // Prefers the failing item's message, then the first item's message, then the
                // localized missing-IPC text.
                SetStatus(topologyMonitorResult?.Message
                    ?? topologyResult.Results.FirstOrDefault()?.Message
                    ?? Localizer.Get("Tools.Topology.Ipc.Missing"), true, topologyMonitorResult is not null);
                return BuildApplyResult(Guid.Empty, [setInputAsyncResult, .. topologyResult.Results], Array.Empty<PresetInputApplicationResult>(), null);
            }

            var refreshResult = await WaitForRefreshedMonitorsAsync(
                    [monitor.Id],
                    originalDetectionRevision,
                    MonitorDetectionMode.Fast,
                    false,
                    CancellationToken.None);
            // A non-null result means the refresh wait did not succeed.
            if (refreshResult is not null)
            {
                SetStatus(refreshResult.Message, true, true);
                return BuildApplyResult(Guid.Empty, [setInputAsyncResult, .. topologyResult.Results, refreshResult], Array.Empty<PresetInputApplicationResult>(), null);
            }

            await LoadTopologyInventoryAsync(CancellationToken.None);

            SetStatus(Localizer.Get("MainViewModel.InputSwitched", new object[] { logonUiMonitorName, input.Name }), true, false);

            // The refresh result is left out here because it is null on this path.
            return BuildApplyResult(Guid.Empty, [setInputAsyncResult, .. topologyResult.Results], Array.Empty<PresetInputApplicationResult>(), null);
        }
        finally
        {
            // Cleared on every exit, including early returns and exceptions.
            IsApplyingWindowsTopology = false;
        }
    }
}
