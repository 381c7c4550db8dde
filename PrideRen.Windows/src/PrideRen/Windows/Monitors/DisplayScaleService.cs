/*
 * Sets a monitor's display scale percentage on the thread pool. It finds the display path whose
 * RouteKey matches the target, reads that source's live step range, and uses ScaleTable to convert
 * the percentage into a step relative to the recommended one. It then sends that step in a set
 * request. A missing path returns Unavailable, an unreadable state or an unoffered percentage
 * returns Unsupported, and a non-zero native result returns Failed.
 */
using System.Runtime.InteropServices;

namespace PrideRen.Windows.Monitors;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Displays;
using Brightness.Backends;
using DisplayInfo.Query;
using Messages;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

/// <summary>
/// 负责修改单个 Windows 副屏的显示缩放比例。
/// </summary>
public sealed class DisplayScaleService : IDisplayScaleService
{
    /// <summary>
    /// 在线程池中执行显示缩放修改以免阻塞 UI 线程。
    /// </summary>
    /// <param name="target">要设置缩放比例的副屏快照。</param>
    /// <param name="percentage">目标缩放百分比，例如 125 代表 125%。</param>
    /// <param name="cancellationToken">用于取消等待中操作的令牌。</param>
    /// <returns>代表异步操作的任务，结果为修改的操作结果。</returns>
    public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // RouteKey is compared ignoring case, and the first match among the catalog's
                // monitors is used.
                DisplaySnapshot? path = MonitorCatalog
                    .GetMonitorsByName()
                    .Values
                    .FirstOrDefault(candidate => string.Equals(candidate.RouteKey, target.RouteKey, StringComparison.OrdinalIgnoreCase));
                if (path is null)
                {
                    return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unavailable, StringTable.GetString372());
                }

                // The state is queried fresh on each call rather than taken from the snapshot, so
                // the offset is based on the current recommended step.
                DisplayScaleState? current = QueryScaleState(path.SourceAdapter, path.SourceId);
                // A failed query and a percentage that is not available produce the same
                // Unsupported result.
                if (current is null || !ScaleTable.TryGetScaleOffset(current, percentage, out int relativeStep))
                {
                    return new MonitorOperationResult(
                        target.Identity.StableId,
                        MonitorOperationStatus.Unsupported,
                        $"{StringTable.GetString373()}{percentage}{StringTable.GetString374()}");
                }

                // RelativeStep counts from the recommended step, not the current one: with 150
                // recommended, requesting 125 sends -1 whatever the current scale is.
                DpiScaleSetRequest setRequest = new()
                {
                    Header = CreateConfigHeader(
                        DISPLAYCONFIG_DEVICE_INFO_TYPE.SetDpiScale,
                        path.SourceAdapter,
                        path.SourceId,
                        Marshal.SizeOf<DpiScaleSetRequest>()),
                    RelativeStep = relativeStep
                };
                // Any non-zero code is treated as failure and included in the message.
                int rawResult = DisplayNative.DisplayConfigSetDeviceInfo(ref setRequest);
                if (rawResult != 0)
                {
                    return new MonitorOperationResult(
                        target.Identity.StableId,
                        MonitorOperationStatus.Failed,
                        $"{StringTable.GetString375()}{percentage}{StringTable.GetString376()}{rawResult}{StringTable.GetString6()}");
                }

                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Success,
                    $"{StringTable.GetString377()}{target.Identity.FriendlyName}{StringTable.GetString378()}{percentage}{StringTable.GetString223()}");
            },
            cancellationToken);
    }

    /// <summary>
    /// Any non-zero native result gives null.
    /// </summary>
    internal static DisplayScaleState? QueryScaleState(LUID adapter, uint sourceId)
    {
        // The header carries the size of the whole request struct, and a successful call fills in
        // MinimumStep, CurrentStep and MaximumStep.
        DpiScaleGetRequest request = new()
        {
            Header = CreateConfigHeader(
                DISPLAYCONFIG_DEVICE_INFO_TYPE.GetDpiScale,
                adapter,
                sourceId,
                Marshal.SizeOf<DpiScaleGetRequest>()),
        };
        if (DisplayNative.DisplayConfigGetDeviceInfo(ref request) != 0)
        {
            return null;
        }

        // Null can also come from here, when the returned range fails ScaleTable's checks or
        // exceeds its steps.
        return ScaleTable.BuildScaleState(
            request.MinimumStep,
            request.CurrentStep,
            request.MaximumStep);
    }

    /// <summary>
    /// Size receives the byte size of the whole request, so callers pass Marshal.SizeOf of the
    /// outer struct rather than the header.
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
