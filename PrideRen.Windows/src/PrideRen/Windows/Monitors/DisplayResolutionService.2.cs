/*
 * Changes one monitor's resolution on a thread-pool task, following the same read, check, write
 * and report sequence as the refresh-rate change. The requested size must appear in the snapshot's
 * AvailableResolutions. Unlike the refresh-rate path, no fresh enumeration happens when the
 * snapshot lacks that data. Outcomes come back as MonitorOperationResult values keyed by StableId
 * instead of exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Displays;
using App.Strings;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class DisplayResolutionService : IDisplayResolutionService
{
    public Task<MonitorOperationResult> SetResolutionAsync(
        MonitorSnapshot target,
        int width,
        int height,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Cancellation is honoured only before the live mode is read.
            cancellationToken.ThrowIfCancellationRequested();
            if (!DisplayModeQueries.TryReadCurrentMode(target.RouteKey, out DisplayInfoRecord mode))
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Skipped,
                    StringDecoder.DecodedString314());
            }

            // A null Resolution counts as not supported. The match is exact on both values, so
            // 1920x1080 is rejected when only 1920x1200 is listed.
            if (target.Resolution is null || !target.Resolution.AvailableResolutions.Any(value => value.Width == width && value.Height == height))
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.NotSupported,
                    $"{StringDecoder.DecodedString321()}{width}{StringDecoder.DecodedString205()}{height}{StringDecoder.DecodedString322()}");

            // Width goes into Usage and height into Offset, and Reserved1 receives the combined
            // DM_PELSWIDTH and DM_PELSHEIGHT flags. Every other member keeps the value read above.
            mode.Usage = width;
            mode.Offset = height;
            mode.Reserved1 = NativeDisplayApi.DM_PELSWIDTH | NativeDisplayApi.DM_PELSHEIGHT;

            // CDS_UPDATEREGISTRY persists the new size. A non-success return is reported with its
            // numeric code, together with the requested width and height.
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
                    $"{StringDecoder.DecodedString323()}{width}{StringDecoder.DecodedString205()}{height}{StringDecoder.DecodedString277()}{result}{StringDecoder.DecodedString6()}");
            }

            return new MonitorOperationResult(
                target.Identity.StableId,
                MonitorOperationStatus.Success,
                $"{StringDecoder.DecodedString324()}{target.Identity.FriendlyName}{StringDecoder.DecodedString320()}{width}{StringDecoder.DecodedString205()}{height}{StringDecoder.DecodedString208()}");
        }, cancellationToken);
}
