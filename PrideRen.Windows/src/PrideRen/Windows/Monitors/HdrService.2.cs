/*
 * Reads and toggles a monitor's HDR state. Both public methods run on a thread-pool task and find
 * the display whose name matches the target's RouteKey case-insensitively. ProbeAsync returns that
 * display's Hdr value. SetHdrEnabledAsync checks that value before sending a native set request
 * through NativeDisplayApi.Apply. QueryHdrState issues the native read that builds an HdrState,
 * and CreateHeader fills the header both requests use; a zero result from Apply means success.
 */
using System.Runtime.InteropServices;
using System.Linq;
using App.Displays;
using App.Strings;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class HdrService : IHdrService
{
    public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Passing the token to Task.Run cancels a run that has not started, while this check
            // catches cancellation just before the lookup begins.
            cancellationToken.ThrowIfCancellationRequested();

            // No matching display, or one whose Hdr is null, gives an all-false state rather than
            // null.
            return EdidParser.Query()
                .Values
                .FirstOrDefault(item => string.Equals(item.GetName(), target.RouteKey, StringComparison.OrdinalIgnoreCase))?.Hdr
                ?? new HdrState(false, false, false);
        }, cancellationToken);
    }

    public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default)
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

            // Rejects displays with no HDR state, no support, or HDR force-disabled, before any
            // native call is made.
            if (display.Hdr is not { IsSupported: true } || display.Hdr.IsForceDisabled)
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unavailable,
                    StringDecoder.DecodedString332());
            }

            // Unlike the scale change, this request addresses the display's preferred adapter and
            // index rather than its current ones.
            var request = new EntryTagged
            {
                Header = CreateHeader(
                    ResultCode.AdminAccess,
                    display.GetPreferred(),
                    display.GetPreferredIndex(),
                    Marshal.SizeOf<EntryTagged>())
            };
            // The native field takes 1 or 0 rather than a bool.
            request.EnableAdvancedColor = enabled ? 1U : 0U;
            var result = NativeDisplayApi.Apply(ref request);
            // Any non-zero return is reported as a native error, with the raw code in the message.
            if (result != 0)
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.NativeError,
                    $"{StringDecoder.DecodedString333()}{result}{StringDecoder.DecodedString6()}");
            }

            return new MonitorOperationResult(
                target.Identity.StableId,    
                MonitorOperationStatus.Succeeded,
                enabled
                    ? StringDecoder.DecodedString335() + target.Identity.FriendlyName + StringDecoder.DecodedString208()
                    : StringDecoder.DecodedString334() + target.Identity.FriendlyName + StringDecoder.DecodedString208());
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null when the native read fails. Otherwise the three flags fill HdrState as
    /// supported, enabled and force-disabled, in that order.
    /// </summary>
    internal static HdrState? QueryHdrState(LUID targetAdapterId, uint targetId)
    {
        var request = new AdvancedColorEntry
        {
            Header = CreateHeader(
                ResultCode.ExecuteAccess,
                targetAdapterId,
                targetId,
                Marshal.SizeOf<AdvancedColorEntry>())
        };

        return NativeDisplayApi.Apply(ref request) == 0
            ? new HdrState(request.SupportsAdvancedColor(), request.IsAdvancedColorEnabled(), request.IsAdvancedColorForceDisabled())
            : null;
    }

    /// <summary>
    /// Uses the same header layout as the scale service's helper: the kind in Status, the packet
    /// size in Reserved, the adapter in Detail and the target id in Size.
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
