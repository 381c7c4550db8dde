/*
 * Changes one monitor's refresh rate while keeping its current resolution. It reads the live mode,
 * checks the rounded rate against the monitor's known modes, and writes only the frequency back
 * through ChangeDisplaySettingsEx, returning an outcome instead of throwing when the mode is
 * unavailable, unsupported or refused.
 */
using Brightness.Backends;
using Messages;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed class DisplayRefreshRateService : IDisplayRefreshRateService
{
    public Task<MonitorOperationResult> SetRefreshRateAsync(
        MonitorSnapshot target,
        double hertz,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // The token also goes to Task.Run, so a token cancelled before the work starts cancels
            // the task without touching the display.
            cancellationToken.ThrowIfCancellationRequested();
            if (!DisplayModeQuery.TryGetCurrentMode(
                    target.RouteKey,
                    out var current))
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unavailable,
                    StringTable.GetString364());
            }

            // Math.Round rounds midpoints to even, so 59.94 becomes 60, 143.5 becomes 144 and
            // 144.5 also becomes 144.
            var desiredHertz = (int)Math.Round(hertz);
            var desiredResolution = new ScreenResolution(
                current.PelsWidth,
                current.PelsHeight);
            // Modes already on the snapshot are reused; otherwise they are read now. A null from
            // either source is reported as Unsupported, the same as a rate not listed for the
            // current resolution.
            var displayModes = target.DisplayModes ??
                DisplayModeQuery.ReadDisplayModes(target.RouteKey);
            if (displayModes is null ||
                !displayModes.Supports(desiredResolution, desiredHertz))
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unsupported,
                    $"{StringTable.GetString365()}{desiredHertz}" +
                        $"{StringTable.GetString366()}");
            }

            current.DisplayFrequency = desiredHertz;
            // Marking only the frequency field means the rest of the current mode is not asked to
            // change. CdsUpdateRegistry also stores the new rate so that it persists.
            current.Fields = NativeMethods.DmDisplayFrequency;
            var result = NativeMethods.ChangeDisplaySettingsEx(
                target.RouteKey,
                ref current,
                IntPtr.Zero,
                NativeMethods.CdsUpdateRegistry,
                IntPtr.Zero);

            return result == NativeMethods.DispChangeSuccessful
                ? new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Applied,
                    $"{StringTable.GetString369()}{target.Identity.FriendlyName}" +
                        $"{StringTable.GetString166()}{desiredHertz}{StringTable.GetString227()}")
                : new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Failed,
                    $"{StringTable.GetString367()}{desiredHertz}{StringTable.GetString368()}" +
                        $"{result}{StringTable.GetString6()}");
        }, cancellationToken);
}
