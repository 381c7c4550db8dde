/*
 * Routes monitor control requests either to a Windows brightness service for internal displays or
 * to DDC/CI feature reads and writes for external ones. Each public method first resolves the
 * monitor from the discovery cache, falling back to a fresh detection. The feature, power and
 * input methods then check that it is an external DDC/CI display, and turn a failed check into an
 * Unsupported or Unavailable result instead of an exception. Internal brightness calls run under a
 * linked cancellation source and a per-call timeout. Input switching may first send a power-on
 * write through the coordinator to wake the display.
 */
using App.Displays;
using App.Strings;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed partial class MonitorControlService : IMonitorControlService
{
    private readonly WindowsMonitorDiscoveryService _discovery;
    private readonly DdcOperationCoordinator _coordinator;
    private readonly ILocalLog _log;
    /// <summary>
    /// Invoked on every internal brightness call rather than read once, so a changed timeout
    /// applies to the next call.
    /// </summary>
    private readonly Func<int> _timeoutMilliseconds;
    private readonly IInternalDisplayBrightnessService _internalBrightness;
    public MonitorControlService(WindowsMonitorDiscoveryService discovery, DdcOperationCoordinator coordinator, ILocalLog log, Func<int> timeoutMilliseconds, IInternalDisplayBrightnessService? internalBrightness = null)
    {
        _discovery = discovery; _coordinator = coordinator; _log = log; _timeoutMilliseconds = timeoutMilliseconds;
        // Without an injected service, a Windows brightness service is built over the same log.
        _internalBrightness = internalBrightness ?? new WindowsMonitorBrightnessService(_log, null);
    }

    public async Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default)
    {
        // Brightness routing runs in order: an internal display with the Windows backend goes to
        // the internal service; any other internal display is Unsupported; an external display
        // needs both the DdcCi backend and the DDC/CI capability. A missing monitor is not caught
        // here, so the lookup exception reaches the caller.
        var monitor = await LookupAsync(monitorId, cancellationToken);
        if (monitor.IsInternalDisplay && monitor.BrightnessBackend == MonitorBrightnessBackend.Windows)
            return await SetInternalBrightnessAsync(monitor, value, cancellationToken);
        if (monitor.IsInternalDisplay)
            return Unsupported(monitorId);
        if (monitor.BrightnessBackend != MonitorBrightnessBackend.DdcCi || !monitor.Capabilities.SupportsDdcCi)
            return Unsupported(monitorId);
        // Feature code 0x10 is the brightness code used by both the brightness read and write; a
        // request of 150 is clamped to 100 before the write.
        return await SetFeatureAsync(monitorId, 0x10, Math.Min(value, 100), true, false, cancellationToken);
    }

    public async Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint percentage, CancellationToken cancellationToken = default)
    {
        if (await UnsupportedFeatureAsync(monitorId, cancellationToken) is { } unsupported)
            return unsupported;
        // Percentages above 100 are clamped, as for brightness, once the guard has confirmed an
        // external DDC/CI monitor.
        return await SetFeatureAsync(monitorId, code, Math.Min(percentage, 100), true, false, cancellationToken);
    }

    public async Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default)
    {
        if (await UnsupportedFeatureAsync(monitorId, cancellationToken) is { } unsupported)
            return unsupported;
        // Powering on logs system state and waits 250 ms before the write; the wait throws if the
        // token is cancelled. Powering off writes immediately.
        if (powerOn) SystemStateLogger.LogSystemState(_log);
        if (powerOn) await Task.Delay(250, cancellationToken);
        return await SetFeatureAsync(monitorId, 0xD6, PowerModeCode(powerOn), false, false, cancellationToken);
    }
    /// <summary>
    /// Feature 0xD6 gets 0x01 to power on and 0x04 to power off; the wake step writes the same 1.
    /// </summary>
    internal static uint PowerModeCode(bool powerOn) => powerOn ? 0x01u : 0x04u;

    public async Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default)
    {
        if (await UnsupportedFeatureAsync(monitorId, cancellationToken) is { } unsupported)
            return unsupported;
        // A wake attempt is made first when there is no cached snapshot, the cached current input
        // is unknown, or the cached capabilities do not report input-source support.
        if (!_discovery.TryGetCachedSnapshot(monitorId, out var monitor) || monitor.CurrentInput is null || !monitor.Capabilities.SupportsInputSource)
            await WakeDisplayAsync(monitorId, cancellationToken);
        return await SetFeatureAsync(monitorId, 0x60, value, false, false, cancellationToken);
    }

    public async Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default)
    {
        var monitor = await LookupAsync(monitorId, cancellationToken);
        if (monitor.IsInternalDisplay && monitor.BrightnessBackend == MonitorBrightnessBackend.Windows)
            return await GetInternalBrightnessAsync(monitor, cancellationToken);
        if (monitor.IsInternalDisplay)
            return (Unsupported(monitorId), null);
        if (monitor.BrightnessBackend != MonitorBrightnessBackend.DdcCi || !monitor.Capabilities.SupportsDdcCi)
            return (Unsupported(monitorId), null);
        return await ReadFeatureAsync(monitorId, 0x10, cancellationToken);
    }

    public async Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken = default)
    {
        if (await UnsupportedFeatureAsync(monitorId, cancellationToken) is { } unsupported)
            return (unsupported, null);
        var refreshed = await GetDdcSnapshotAsync(monitorId, cancellationToken);
        // Only a feature listed in the refreshed capabilities with this code and the Continuous
        // kind may be read; a Continuous entry is required even if another kind with the same code
        // exists.
        if (System.Linq.Enumerable.FirstOrDefault(refreshed.Capabilities.AdjustableFeatures, f => f.Code == code && f.Kind == FeatureKind.Continuous) is null)
            return (new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, StringDecoder.DecodedString182() + code.ToString(StringDecoder.DecodedString150()) + StringDecoder.DecodedString350(), null), null);
        return await ReadFeatureAsync(monitorId, code, cancellationToken);
    }

    public async Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default)
    {
        if (await UnsupportedFeatureAsync(monitorId, cancellationToken) is { } unsupported)
            return (unsupported, null);
        var (result, value) = await ReadFeatureRawAsync(monitorId, 0x60, cancellationToken);
        // The lifted comparison is false for a null value, so a failed read yields null, and so
        // does a raw value above 255, such as 300.
        return (result, value <= byte.MaxValue ? (byte?)value.Value : null);
    }

    private async Task WakeDisplayAsync(string monitorId, CancellationToken cancellationToken)
    {
        SystemStateLogger.LogSystemState(_log);
        // Waits 350 ms both before and after the wake write. When no cached snapshot exists, it
        // returns early and skips the second wait.
        await Task.Delay(350, cancellationToken);
        if (!_discovery.TryGetCachedSnapshot(monitorId, out var snapshot))
            return;
        try
        {
            // Runs through the coordinator keyed by route and physical index, with a 1200 ms limit
            // on the operation.
            await _coordinator.RunAsync(snapshot.RouteKey, snapshot.PhysicalIndex, StringDecoder.DecodedString366(), () =>
            {
                var display = WindowsMonitorDiscoveryService.EnumerateDisplays()
                    .FirstOrDefault(candidate => string.Equals(candidate.Item2, snapshot.RouteKey, StringComparison.OrdinalIgnoreCase));
                // No display with a matching route gives a default tuple whose first item is zero,
                // so nothing is written.
                if (display.Item1 == 0)
                    return;
                using var buffer = DisplayPathBuffer.Open(display.Item1, snapshot.PhysicalIndex);
                buffer.SetVcpFeature(0xD6, 1u);
            }, TimeSpan.FromMilliseconds(1200), cancellationToken);
            // Wake failures, including the timeout, are only logged, so the input write still goes
            // ahead; cancellation is left to propagate.
            _log.Information(StringDecoder.DecodedString0(), StringDecoder.DecodedString367() + monitorId + StringDecoder.DecodedString208());
        }
        catch (TimeoutException) { _log.Information(StringDecoder.DecodedString0(), StringDecoder.DecodedString368() + monitorId + StringDecoder.DecodedString369()); }
        catch (DdcCommandException ex) { _log.Information(StringDecoder.DecodedString0(), StringDecoder.DecodedString370() + monitorId + StringDecoder.DecodedString228() + ex.Message); }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { _log.Information(StringDecoder.DecodedString0(), StringDecoder.DecodedString371() + monitorId + StringDecoder.DecodedString228() + ex.Message); }
        await Task.Delay(350, cancellationToken);
    }

    private async Task<(MonitorOperationResult Result, uint? CurrentPercentage)> ReadFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken)
        => await ReadFeaturePercentAsync(monitorId, code, false, cancellationToken);

    private async Task<(MonitorOperationResult Result, uint? CurrentValue)> ReadFeatureRawAsync(string monitorId, byte code, CancellationToken cancellationToken)
        => await ReadFeatureRangeAsync(monitorId, code, false, cancellationToken);

    internal static uint? ToPercent(uint current, uint maximum)
        => maximum != 0 ? (uint)Math.Clamp(Math.Round(current * 100d / maximum), 0d, 100d) : null;

    private static MonitorOperationResult Unsupported(string monitorId)
        => new(monitorId, MonitorOperationStatus.Unsupported, StringDecoder.DecodedString144(), null);

    /// <summary>
    /// Returns null when the monitor is an external DDC/CI display, so callers proceed only on
    /// null. A missing monitor maps to Unavailable and a failed capability check to Unsupported
    /// with its message; other exceptions propagate.
    /// </summary>
    private async Task<MonitorOperationResult?> UnsupportedFeatureAsync(string monitorId, CancellationToken cancellationToken)
    {
        try
        {
            await GetDdcSnapshotAsync(monitorId, cancellationToken);
            return null;
        }
        catch (DisplayNotFoundException ex) { return new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, StringDecoder.DecodedString336(), ex); }
        catch (NotSupportedException ex) { return new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, ex.Message, ex); }
    }

    private async Task<(MonitorOperationResult Result, uint? CurrentPercentage)> GetInternalBrightnessAsync(MonitorSnapshot monitor, CancellationToken cancellationToken)
    {
        // The linked source lets a timeout cancel the internal read without cancelling the
        // caller's token.
        var gate = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var barrier = _internalBrightness.ReadAsync(monitor.Identity.StableId, monitor.Identity.DisplayPath, gate.Token);
        // Disposes the linked source once the read finishes, whatever the outcome, so no caller
        // path has to dispose it.
        _ = barrier.ContinueWith(_ => gate.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            var state = await barrier.WaitAsync(TimeSpan.FromMilliseconds(_timeoutMilliseconds()), cancellationToken);
            // Success needs both a supported state and a non-null current value; otherwise the
            // state's diagnostic, or a default message, is reported as Unsupported.
            return state is { IsSupported: true, CurrentValue: var v } && v is not null
                ? (new MonitorOperationResult(monitor.Identity.StableId, MonitorOperationStatus.Success, StringDecoder.DecodedString352(), null), v)
                : (new MonitorOperationResult(monitor.Identity.StableId, MonitorOperationStatus.Unsupported, state.Diagnostic ?? StringDecoder.DecodedString229(), null), null);
        }
        catch (TimeoutException ex) { try { gate.Cancel(); } catch (ObjectDisposedException) { } return (new MonitorOperationResult(monitor.Identity.StableId, MonitorOperationStatus.TimedOut, StringDecoder.DecodedString360(), ex), null); }
        catch (OperationCanceledException) when (!barrier.IsCompleted) { throw; }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { _log.Error(StringDecoder.DecodedString241(), StringDecoder.DecodedString361() + monitor.Identity.StableId + StringDecoder.DecodedString208(), ex); return (new MonitorOperationResult(monitor.Identity.StableId, MonitorOperationStatus.Failed, StringDecoder.DecodedString362(), ex), null); }
    }

    private async Task<MonitorOperationResult> SetInternalBrightnessAsync(MonitorSnapshot monitor, uint value, CancellationToken cancellationToken)
    {
        var gate = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Mirrors the internal read: clamps to 100, links cancellation, disposes the source on
        // completion and cancels it only after a timeout.
        var barrier = _internalBrightness.SetAsync(monitor.Identity.StableId, monitor.Identity.DisplayPath, Math.Min(value, 100), gate.Token);
        _ = barrier.ContinueWith(_ => gate.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            return await barrier.WaitAsync(TimeSpan.FromMilliseconds(_timeoutMilliseconds()), cancellationToken);
        }
        catch (TimeoutException ex) { try { gate.Cancel(); } catch (ObjectDisposedException) { } return new MonitorOperationResult(monitor.Identity.StableId, MonitorOperationStatus.TimedOut, StringDecoder.DecodedString363(), ex); }
        catch (OperationCanceledException) when (!barrier.IsCompleted) { throw; }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { _log.Error(StringDecoder.DecodedString241(), StringDecoder.DecodedString364() + monitor.Identity.StableId + StringDecoder.DecodedString208(), ex); return new MonitorOperationResult(monitor.Identity.StableId, MonitorOperationStatus.Failed, StringDecoder.DecodedString365(), ex); }
    }

    private async Task<MonitorSnapshot> LookupAsync(string monitorId, CancellationToken cancellationToken)
    {
        // A cached hit returns without detection; only a miss pays for a full detection, matched
        // on StableId ignoring case.
        if (_discovery.TryGetCachedSnapshot(monitorId, out var monitor)) return monitor!;
        var monitors = await _discovery.DetectAsync(cancellationToken);
        return monitors.FirstOrDefault(m => string.Equals(m.Identity.StableId, monitorId, StringComparison.OrdinalIgnoreCase)) ?? throw new DisplayNotFoundException();
    }

    private async Task<MonitorSnapshot> GetDdcSnapshotAsync(string monitorId, CancellationToken cancellationToken)
    {
        var monitor = await LookupAsync(monitorId, cancellationToken);
        // Applies the same external, DdcCi-backend and capability conditions as the brightness
        // path, reported as NotSupportedException.
        if (monitor.IsInternalDisplay || monitor.BrightnessBackend != MonitorBrightnessBackend.DdcCi || !monitor.Capabilities.SupportsDdcCi)
            throw new NotSupportedException(StringDecoder.DecodedString349());
        return monitor;
    }

    /// <summary>
    /// Private, so only this class can catch it by type; the guard converts it to an Unavailable
    /// result.
    /// </summary>
    private sealed class DisplayNotFoundException : Exception
    {
    }
}
