/*
 * Changes one monitor's refresh rate while keeping its active resolution, running the blocking
 * Win32 calls on a thread-pool task. It reads the live mode, checks the rounded rate against the
 * monitor's known modes, writes the frequency back with ChangeDisplaySettingsEx, and reports every
 * outcome as a MonitorOperationResult keyed by StableId rather than by throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Displays;
using App.Strings;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class DisplayRefreshRateService : IDisplayRefreshRateService
{
    public Task<MonitorOperationResult> SetRefreshRateAsync(
        MonitorSnapshot target,
        double hertz,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Cancellation is checked only here, before any native call; once the change is
            // submitted it runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            if (!DisplayModeQueries.TryReadCurrentMode(target.RouteKey, out DeviceModeInfo mode))
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Skipped,
                    StringDecoder.DecodedString314());
            }

            // The native field is an integer, so 59.94 becomes 60, and 60 is the value that must
            // be supported and written.
            int requestedHertz = (int)Math.Round(hertz);
            // The resolution is taken from the live mode, not from the snapshot, so the rate is
            // checked against what is active now.
            ScreenResolution requestedResolution = new(mode.PelsWidth, mode.PelsHeight);
            // Modes cached on the snapshot are preferred, and a fresh enumeration runs only when
            // there are none. A null result from either source is reported as unsupported.
            DisplayModeState? modes = target.DisplayModes ?? DisplayModeQueries.ReadDisplayModeState(target.RouteKey);
            if (modes is null || !modes.Supports(requestedResolution, requestedHertz))
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unsupported,
                    $"{StringDecoder.DecodedString315()}{requestedHertz}{StringDecoder.DecodedString316()}");
            }

            mode.DisplayFrequency = requestedHertz;
            // Only the frequency flag is set, so the call is told that the frequency is the one
            // value to change.
            mode.Fields = NativeDisplayApi.DM_DISPLAYFREQUENCY;

            // CDS_UPDATEREGISTRY makes the change persist as well as take effect now. Any return
            // other than DISP_CHANGE_SUCCESSFUL is reported with its raw code.
            int result = NativeDisplayApi.ChangeDisplaySettingsEx(
                target.RouteKey,
                ref mode,
                IntPtr.Zero,
                NativeDisplayApi.CDS_UPDATEREGISTRY,
                IntPtr.Zero);

            if (result != NativeDisplayApi.DISP_CHANGE_SUCCESSFUL)
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Failed,
                    $"{StringDecoder.DecodedString317()}{requestedHertz}{StringDecoder.DecodedString318()}{result}{StringDecoder.DecodedString6()}");
            }

            return new MonitorOperationResult(
                target.Identity.StableId,
                MonitorOperationStatus.Success,
                $"{StringDecoder.DecodedString319()}{target.Identity.FriendlyName}{StringDecoder.DecodedString320()}{requestedHertz}{StringDecoder.DecodedString203()}");
        }, cancellationToken);
}
