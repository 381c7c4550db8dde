/*
 * Reads and changes a monitor's HDR (advanced color) state through display-config device-info
 * requests, running each public call on the thread pool. Both public calls find the monitor in the
 * catalog through FindMatchingMonitor, which prefers the identity's DisplayPath over RouteKey.
 * Probing returns the state stored on the catalog entry. Setting first checks that stored state,
 * then runs the newer advanced-color-info-2 query to choose between the HDR-state and
 * advanced-color set requests. QueryHdrState tries the same two queries in the same order and
 * reports through isHdrOutput which one answered.
 */
using System.Runtime.InteropServices;

namespace PrideRen.Windows.Monitors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Displays;
using Brightness.Backends;
using DisplayInfo.Query;
using Messages;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

public sealed class HdrService : IHdrService
{
    /// <summary>
    /// The token is checked once, before the catalog lookup; after that the lookup runs to the end
    /// even if cancellation is requested.
    /// </summary>
    public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) =>
        Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With no matching monitor or no stored state, the result is all false instead of
                // an error.
                return FindMatchingMonitor(target, MonitorCatalog.GetMonitorsByName().Values)?.InitialHdrState
                    ?? new HdrState(IsSupported: false, IsEnabled: false, IsForceDisabled: false);
            },
            cancellationToken);

    public Task<MonitorOperationResult> SetHdrEnabledAsync(
        MonitorSnapshot target,
        bool enabled,
        CancellationToken cancellationToken = default) =>
        Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Because matching goes through FindMatchingMonitor, a target with a DisplayPath
                // is found by that path, while the scale service matches on RouteKey alone.
                DisplaySnapshot? path = FindMatchingMonitor(target, MonitorCatalog.GetMonitorsByName().Values);
                if (path is null)
                {
                    // A missing monitor uses the same message string as the scale service's
                    // missing-monitor result.
                    return new MonitorOperationResult(
                        target.Identity.StableId,
                        MonitorOperationStatus.Unavailable,
                        StringTable.GetString372());
                }

                // Supported and not force-disabled are checked against the catalog entry's
                // InitialHdrState.
                HdrState? state = path.InitialHdrState;
                // No native query is made for this check, so the catalog's stored state alone
                // decides whether a set request is sent.
                if (state is null || !state.IsSupported || state.IsForceDisabled)
                {
                    return new MonitorOperationResult(
                        target.Identity.StableId,
                        MonitorOperationStatus.Unsupported,
                        StringTable.GetString379());
                }

                // Both branches assign result, so the single check below covers whichever set
                // request was sent.
                int result;
                // The same query that QueryHdrState tries first decides which set request is used.
                // When it succeeds, DISPLAYCONFIG_SET_HDR_STATE is sent; otherwise
                // DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE is sent.
                if (CreateHdrState(path.TargetAdapter, path.TargetId) is not null)
                {
                    // Flags is 1 to turn HDR on and 0 to turn it off.
                    DISPLAYCONFIG_SET_HDR_STATE request = new()
                    {
                        Header = CreateConfigHeader(
                            DISPLAYCONFIG_DEVICE_INFO_TYPE.SetHdrState,
                            path.TargetAdapter,
                            path.TargetId,
                            Marshal.SizeOf<DISPLAYCONFIG_SET_HDR_STATE>()),
                        Flags = enabled ? 1u : 0u
                    };
                    result = DisplayNative.DisplayConfigSetDeviceInfo(ref request);
                }
                else
                {
                    // This branch runs whenever the advanced-color-info-2 query returns non-zero,
                    // for any reason.
                    DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE request = new()
                    {
                        Header = CreateConfigHeader(
                            DISPLAYCONFIG_DEVICE_INFO_TYPE.SetAdvancedColorState,
                            path.TargetAdapter,
                            path.TargetId,
                            Marshal.SizeOf<DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE>()),
                        Flags = enabled ? 1u : 0u
                    };
                    result = DisplayNative.DisplayConfigSetDeviceInfo(ref request);
                }

                // Either set call's non-zero code gives Failed at once; there is no retry, and no
                // fallback to the other request type.
                if (result != 0)
                {
                    return new MonitorOperationResult(
                        target.Identity.StableId,
                        MonitorOperationStatus.Failed,
                        $"{StringTable.GetString380()}{result}{StringTable.GetString6()}");
                }

                // The message reflects the requested value; the HDR state is not read back.
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Success,
                    enabled
                        ? string.Concat(StringTable.GetString382(), target.Identity.FriendlyName, StringTable.GetString167())
                        : string.Concat(StringTable.GetString381(), target.Identity.FriendlyName, StringTable.GetString167()));
            },
            cancellationToken);

    /// <summary>
    /// Returns null only when both queries fail, and isHdrOutput is then false; isHdrOutput is true
    /// only when the newer query answered.
    /// </summary>
    internal static HdrState? QueryHdrState(
        LUID adapter,
        uint sourceId,
        out bool isHdrOutput)
    {
        // The DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2 query is tried first and sets isHdrOutput.
        // Only if it fails does the advanced-color query run, and that query's failure returns null.
        HdrState? state = CreateHdrState(adapter, sourceId);
        if (state is not null)
        {
            isHdrOutput = true;
            return state;
        }

        isHdrOutput = false;
        // Only the header is filled in; the flags are read back from this request after a zero
        // result.
        DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO request = new()
        {
            Header = CreateConfigHeader(
                DISPLAYCONFIG_DEVICE_INFO_TYPE.GetAdvancedColorInfo,
                adapter,
                sourceId,
                Marshal.SizeOf<DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO>())
        };
        if (DisplayNative.DisplayConfigGetDeviceInfo(ref request) != 0)
        {
            return null;
        }

        return new HdrState(
            request.AdvancedColorSupported,
            request.AdvancedColorEnabled,
            request.AdvancedColorForceDisabled);
    }

    /// <summary>
    /// For example, flags 48 give supported and enabled but not force-disabled; 8 alone gives only
    /// force-disabled.
    /// </summary>
    internal static HdrState DecodeHdrState(uint flags) =>
        new(
            IsSupported: (flags & 16u) != 0,
            IsEnabled: (flags & 32u) != 0,
            IsForceDisabled: (flags & 8u) != 0);

    /// <summary>
    /// Shared by SetHdrEnabledAsync and QueryHdrState, so both choose the same request type for a
    /// given monitor. A zero result gives the flags decoded by DecodeHdrState, for example 48 gives
    /// supported and enabled; any other result gives null.
    /// </summary>
    private static HdrState? CreateHdrState(LUID adapter, uint sourceId)
    {
        var request = new DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2
        {
            Header = CreateConfigHeader(
                DISPLAYCONFIG_DEVICE_INFO_TYPE.GetAdvancedColorInfo2,
                adapter,
                sourceId,
                Marshal.SizeOf<DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2>())
        };
        return DisplayNative.DisplayConfigGetDeviceInfo(ref request) == 0
            ? DecodeHdrState(request.Flags)
            : null;
    }

    internal static DisplaySnapshot? FindMatchingMonitor(
        MonitorSnapshot target,
        IEnumerable<DisplaySnapshot> displays)
    {
        // A sequence that is not already a read-only collection is copied to an array before it is
        // searched.
        IReadOnlyCollection<DisplaySnapshot> items = displays as IReadOnlyCollection<DisplaySnapshot>
            ?? displays.ToArray();
        // When the target has a DisplayPath, only that path is matched, with no fallback to
        // RouteKey, so a mismatch returns null.
        if (!string.IsNullOrWhiteSpace(target.Identity.DisplayPath))
        {
            return items.FirstOrDefault(display =>
                string.Equals(display.DisplayPath, target.Identity.DisplayPath, StringComparison.OrdinalIgnoreCase));
        }

        // With a null, empty or whitespace DisplayPath the RouteKey is compared, ignoring case,
        // and the first display that matches is returned.
        return items.FirstOrDefault(display =>
            string.Equals(display.RouteKey, target.RouteKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each caller passes Marshal.SizeOf of its own request type, so the header's Size matches the
    /// struct that is sent. The sourceId parameter fills Id; SetHdrEnabledAsync passes the path's
    /// TargetId into it.
    /// </summary>
    private static DISPLAYCONFIG_DEVICE_INFO_HEADER CreateConfigHeader(
        DISPLAYCONFIG_DEVICE_INFO_TYPE type,
        LUID adapter,
        uint sourceId,
        int size) =>
        new()
        {
            Type = type,
            Size = (uint)size,
            AdapterId = adapter,
            Id = sourceId
        };
}
