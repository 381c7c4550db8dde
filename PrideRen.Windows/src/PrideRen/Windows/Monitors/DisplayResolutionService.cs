/*
 * Changes a monitor's resolution on the thread pool. When the requested size is listed for the
 * target, it first reads every display's bounds. With more than one display, it has
 * DisplayLayoutPreservation recompute the whole layout, stages each entry and then commits them
 * together. If any step fails, it reapplies the captured layout. With one display, or when any
 * display cannot be read, only the target's mode is changed. Sizes that are not listed return
 * Unsupported and leave the settings untouched.
 */
namespace PrideRen.Windows.Monitors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Displays;
using Brightness.Backends;
using DisplayInfo.Query;
using Messages;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

/// <summary>
/// 负责修改一个或多个 Windows 副屏的字面分辨率。
/// </summary>
public sealed class DisplayResolutionService : IDisplayResolutionService
{
    /// <summary>
    /// Marks a failure to read a device's current mode, so the failure message can tell it apart
    /// from a real native return code.
    /// </summary>
    private const int InvalidLayoutResult = int.MinValue;

    /// <summary>
    /// 在线程池中执行分辨率修改以免阻塞 UI 线程。
    /// </summary>
    /// <param name="target">要设置分辨率的副屏快照。</param>
    /// <param name="width">分辨率的像素宽度。</param>
    /// <param name="height">分辨率的像素高度。</param>
    /// <param name="cancellationToken">用于取消等待中操作的令牌。</param>
    /// <returns>代表异步操作的任务，结果为修改的操作结果包含成功、取消或失败状态。</returns>
    public Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () =>
            {
                // Because the token is also passed to Task.Run, cancelling before the work starts
                // cancels the task instead of returning a result.
                cancellationToken.ThrowIfCancellationRequested();

                if (!DisplaySettingsSafety.TryGetSafeCurrentMode(target.RouteKey, out DeviceModeInfo current))
                {
                    return new MonitorOperationResult(
                        target.Identity.StableId,
                        MonitorOperationStatus.Unavailable,
                        StringTable.GetString364());
                }

                // A null Resolution or a size absent from AvailableResolutions falls through to
                // the Unsupported result below.
                if (target.Resolution is not null && target.Resolution.AvailableResolutions.Any(resolution => resolution.Width == width && resolution.Height == height))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Captured before anything changes, because the same list feeds the layout
                    // computation and serves as the rollback target.
                    IReadOnlyList<DisplayLayoutEntry>? layout = CaptureCurrentLayout();
                    // A null layout, a single display, or a null result from Resize all lead to
                    // the single-display path.
                    IReadOnlyList<DisplayLayoutEntry>? transaction = layout is { Count: > 1 }
                        ? DisplayLayoutPreservation.Resize(layout, target.RouteKey, width, height)
                        : null;

                    if (transaction is not null)
                    {
                        // The non-null assertion on layout holds, because transaction can only be
                        // non-null when layout had more than one entry.
                        return ApplyTransaction(target, width, height, transaction, layout!);
                    }

                    return ApplySingleDisplay(target, current, width, height);
                }

                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unsupported,
                    $"{StringTable.GetString370()}{width}{StringTable.GetString159()}{height}{StringTable.GetString371()}");
            },
            cancellationToken);
    }

    private static MonitorOperationResult ApplySingleDisplay(
        MonitorSnapshot target,
        DeviceModeInfo current,
        int width,
        int height)
    {
        // Only the width and height change on the copied current mode, and Fields is overwritten
        // with this call's own mask.
        current = current with
        {
            PelsWidth = width,
            PelsHeight = height,
            Fields = 0x00180000
        };

        // One immediate call with no rollback; a return of zero is reported as success, and
        // anything else as Failed with the code.
        int rawResult = DisplayNative.ChangeDisplaySettingsEx(target.RouteKey, ref current, nint.Zero, 1u, nint.Zero);
        return ResolutionResult(target, width, height, rawResult);
    }

    private static MonitorOperationResult ApplyTransaction(
        MonitorSnapshot target,
        int width,
        int height,
        IReadOnlyList<DisplayLayoutEntry> transaction,
        IReadOnlyList<DisplayLayoutEntry> previousLayout)
    {
        // A failure can leave earlier entries staged, so the overload that takes previousLayout
        // reapplies the captured layout.
        if (!ApplyLayout(transaction, out int result))
        {
            return ResolutionResult(target, width, height, previousLayout, result);
        }

        // The call with a null device applies the staged entries; only a non-zero result here
        // triggers the rollback.
        int commitResult = DisplayNative.ChangeDisplaySettingsEx(null, nint.Zero, nint.Zero, 0, nint.Zero);
        return commitResult == 0
            ? ResolutionResult(target, width, height, commitResult)
            : ResolutionResult(target, width, height, previousLayout, commitResult);
    }

    private static bool ApplyLayout(
        IReadOnlyList<DisplayLayoutEntry> transaction,
        out int result)
    {
        // Stops at the first unreadable mode or non-zero native result, and later entries are
        // never staged.
        foreach (DisplayLayoutEntry entry in transaction)
        {
            if (!DisplaySettingsSafety.TryGetSafeCurrentMode(entry.DeviceName, out DeviceModeInfo mode))
            {
                result = InvalidLayoutResult;
                return false;
            }

            // Each entry's position and size are written together, so the target's new size and
            // any shifted neighbours are set in the same pass.
            mode.PositionX = entry.Bounds.Left;
            mode.PositionY = entry.Bounds.Top;
            mode.PelsWidth = entry.Bounds.Width;
            mode.PelsHeight = entry.Bounds.Height;
            mode.Fields = 0x00180020;

            result = DisplayNative.ChangeDisplaySettingsEx(
                entry.DeviceName,
                ref mode,
                nint.Zero,
                0x10000001u,
                nint.Zero);
            if (result != 0)
            {
                return false;
            }
        }

        result = 0;
        return true;
    }

    private static MonitorOperationResult ResolutionResult(
        MonitorSnapshot target,
        int width,
        int height,
        IReadOnlyList<DisplayLayoutEntry> previousLayout,
        int previousResult)
    {
        // The rollback counts as restored only if every previous entry is restaged and the commit
        // then returns zero; the commit is skipped if restaging fails.
        bool restored = ApplyLayout(previousLayout, out _)
            && DisplayNative.ChangeDisplaySettingsEx(null, nint.Zero, nint.Zero, 0, nint.Zero) == 0;
        // The message names either the unreadable mode or the native code, and the guidance text
        // depends on whether the rollback worked.
        string previous = previousResult == InvalidLayoutResult
            ? StringTable.GetString157()
            : $"{StringTable.GetString155()}{previousResult}{StringTable.GetString156()}";
        string guidance = restored
            ? StringTable.GetString162()
            : StringTable.GetString161();

        return new MonitorOperationResult(
            target.Identity.StableId,
            MonitorOperationStatus.Failed,
            $"{StringTable.GetString158()}{width}{StringTable.GetString159()}{height}{StringTable.GetString160()}{previous}{guidance}");
    }

    private static MonitorOperationResult ResolutionResult(
        MonitorSnapshot target,
        int width,
        int height,
        int nativeResult)
    {
        if (nativeResult != 0)
        {
            return new MonitorOperationResult(
                target.Identity.StableId,
                MonitorOperationStatus.Failed,
                $"{StringTable.GetString163()}{width}{StringTable.GetString159()}{height}{StringTable.GetString164()}{nativeResult}{StringTable.GetString6()}");
        }

        return new MonitorOperationResult(
            target.Identity.StableId,
            MonitorOperationStatus.Success,
            $"{StringTable.GetString165()}{target.Identity.FriendlyName}{StringTable.GetString166()}{width}{StringTable.GetString159()}{height}{StringTable.GetString167()}");
    }

    private static IReadOnlyList<DisplayLayoutEntry>? CaptureCurrentLayout()
    {
        List<DisplayLayoutEntry> entries = [];
        // Only the device name is taken from each enumerated display; the bounds are read again
        // through DisplaySettingsSafety.
        foreach ((_, string deviceName, DisplayBounds _, bool _) in WindowsMonitorDiscoveryService.EnumerateDisplays())
        {
            DisplayBounds? bounds = DisplaySettingsSafety.TryGetSafeDisplayBounds(deviceName);
            if (bounds is null)
            {
                // One unreadable display discards the whole layout, which sends the caller to the
                // single-display path.
                return null;
            }

            entries.Add(new DisplayLayoutEntry(deviceName, bounds));
        }

        return entries;
    }
}
