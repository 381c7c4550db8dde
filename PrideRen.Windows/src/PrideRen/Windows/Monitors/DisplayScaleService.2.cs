/*
 * Changes a monitor's display scale. It finds the display whose name matches the target's
 * RouteKey, reads its scale range through QueryScaleState, and converts the requested percentage
 * into a step offset with ScaleLookup. It then sends that offset in a native request. All requests
 * share the header built by CreateHeader and go through NativeDisplayApi.Apply, where zero means
 * success. Lookup, range and native failures come back as MonitorOperationResult statuses.
 */
using System.Runtime.InteropServices;
using System.Linq;
using App.Displays;
using App.Strings;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class DisplayScaleService : IDisplayScaleService
{
    public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var display = EdidParser.Query()
                .Values
                .FirstOrDefault(item => string.Equals(item.GetName(), target.RouteKey, StringComparison.OrdinalIgnoreCase));
            if (display is null)
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.TargetUnavailable, StringDecoder.DecodedString325());
            }

            var currentScale = QueryScaleState(display.GetCurrent(), display.GetCurrentIndex());
            // A null state means the range query failed. TryFindStepOffset fails when the
            // percentage is not in the table or not in the display's available list.
            if (currentScale is null || !ScaleLookup.TryFindStepOffset(currentScale, percentage, out var relativeStep))
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unavailable,
                    $"{StringDecoder.DecodedString326()}{percentage}{StringDecoder.DecodedString327()}");
            }

            var request = new EntryIndexed
            {
                Header = CreateHeader(
                    ResultCode.RevokeAccess,
                    display.GetCurrent(),
                    display.GetCurrentIndex(),
                    Marshal.SizeOf<EntryIndexed>())
            };
            // The offset is relative to RecommendedPercentage, not to the current scale. With
            // recommended 150 and target 200, Offset is 2.
            request.Offset = relativeStep;
            var result = NativeDisplayApi.Apply(ref request);
            // Any non-zero return is a failure, and the raw code is placed in the message.
            if (result != 0)
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.NativeError,
                    $"{StringDecoder.DecodedString328()}{percentage}{StringDecoder.DecodedString329()}{result}{StringDecoder.DecodedString6()}");
            }

            return new MonitorOperationResult(
                target.Identity.StableId,
                MonitorOperationStatus.Succeeded,
                $"{StringDecoder.DecodedString330()}{target.Identity.FriendlyName}{StringDecoder.DecodedString331()}{percentage}{StringDecoder.DecodedString199()}");
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the native scale range for one display target. The response's Width, Height and Depth
    /// fields are passed to ScaleLookup as the minimum, current and maximum relative steps. A
    /// non-zero status, or a range that ScaleLookup rejects, yields null.
    /// </summary>
    internal static DisplayScaleState? QueryScaleState(LUID targetAdapterId, uint targetId)
    {
        var request = new ExtendedEntry
        {
            Header = CreateHeader(
                ResultCode.DenyAccess,
                targetAdapterId,
                targetId,
                Marshal.SizeOf<ExtendedEntry>())
        };

        if (NativeDisplayApi.Apply(ref request) != 0)
        {
            return null;
        }

        return ScaleLookup.ComputeScaleState(
            request.Width,
            request.Height,
            request.Depth);
    }

    /// <summary>
    /// Fills the shared request header: the kind goes in Status, the packet byte size in Reserved,
    /// the adapter LUID in Detail and the target id in Size.
    /// </summary>
    private static EntryHeader CreateHeader(
        ResultCode kind,
        LUID targetAdapterId,
        uint targetId,
        int packetSize)
    {
        return new EntryHeader
        {
            Status = kind,
            Reserved = (uint)packetSize,
            Detail = targetAdapterId,
            Size = targetId
        };
    }
}
