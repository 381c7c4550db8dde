using System.ComponentModel;
using App.Displays;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

/// <summary>
/// The DDC/CI commands behind the public calls: each runs on the monitor's route through the
/// coordinator, under the configured timeout. A command the monitor refuses is tried up to three
/// times unless singleAttempt is set; a timeout or a busy route ends the call at once.
/// </summary>
public sealed partial class MonitorControlService
{
    private const int MaximumAttempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// With asPercentage the value is a 0-100 share of the maximum the monitor reports for the
    /// feature, read just before the write; otherwise it is written as it is.
    /// </summary>
    private async Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint value, bool asPercentage, bool singleAttempt, CancellationToken cancellationToken)
    {
        var (result, written) = await RunCommandAsync(monitorId, $"set VCP {code:X2}", singleAttempt, buffer =>
        {
            var raw = value;
            if (asPercentage)
            {
                var (_, maximum) = buffer.GetVcpFeature(code);
                raw = FromPercent(value, maximum) ?? throw new DdcCommandException($"VCP {code:X2} reports no range.");
            }

            buffer.SetVcpFeature(code, raw);
            return (uint?)raw;
        }, cancellationToken);
        return written is { } raw
            ? new MonitorOperationResult(monitorId, MonitorOperationStatus.Success, $"VCP {code:X2} set to {raw}.")
            : result;
    }

    /// <summary>Reads the feature as a percentage of its maximum.</summary>
    private Task<(MonitorOperationResult Result, uint? CurrentPercentage)> ReadFeaturePercentAsync(string monitorId, byte code, bool singleAttempt, CancellationToken cancellationToken)
        => ReadFeatureCoreAsync(monitorId, code, singleAttempt, static (current, maximum) => ToPercent(current, maximum), cancellationToken);

    /// <summary>Reads the feature's raw current value; the maximum is ignored, as discovery does.</summary>
    private Task<(MonitorOperationResult Result, uint? CurrentValue)> ReadFeatureRangeAsync(string monitorId, byte code, bool singleAttempt, CancellationToken cancellationToken)
        => ReadFeatureCoreAsync(monitorId, code, singleAttempt, static (current, _) => current, cancellationToken);

    private async Task<(MonitorOperationResult Result, uint? Value)> ReadFeatureCoreAsync(string monitorId, byte code, bool singleAttempt, Func<uint, uint, uint?> map, CancellationToken cancellationToken)
    {
        var (result, reading) = await RunCommandAsync(monitorId, $"get VCP {code:X2}", singleAttempt, buffer =>
        {
            var (current, maximum) = buffer.GetVcpFeature(code);
            return ((uint Current, uint Maximum)?)(current, maximum);
        }, cancellationToken);
        if (reading is not { } value)
            return (result, null);
        var mapped = map(value.Current, value.Maximum);
        return mapped is null
            ? (new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, $"VCP {code:X2} reports no range."), null)
            : (new MonitorOperationResult(monitorId, MonitorOperationStatus.Success, $"VCP {code:X2} is {mapped}."), mapped);
    }

    /// <summary>
    /// Opens the monitor's physical route and runs the command on it. The value is null when the
    /// command did not complete; the result then says why.
    /// </summary>
    private async Task<(MonitorOperationResult Result, T? Value)> RunCommandAsync<T>(string monitorId, string operation, bool singleAttempt, Func<DisplayPathBuffer, T?> command, CancellationToken cancellationToken)
        where T : struct
    {
        MonitorSnapshot monitor;
        try
        {
            monitor = await LookupAsync(monitorId, cancellationToken);
        }
        catch (DisplayNotFoundException ex)
        {
            return (new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, $"Monitor '{monitorId}' was not found.", ex), null);
        }

        var attempts = singleAttempt ? 1 : MaximumAttempts;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var value = await _coordinator.RunAsync(monitor.RouteKey, monitor.PhysicalIndex, operation, () =>
                {
                    using var buffer = OpenRoute(monitor);
                    try
                    {
                        return command(buffer);
                    }
                    catch (Win32Exception ex)
                    {
                        throw new DdcCommandException(ex.Message, ex);
                    }
                }, TimeSpan.FromMilliseconds(_timeoutMilliseconds()), cancellationToken);
                return (new MonitorOperationResult(monitorId, MonitorOperationStatus.Success, operation), value);
            }
            catch (TimeoutException ex)
            {
                return (new MonitorOperationResult(monitorId, MonitorOperationStatus.TimedOut, $"Monitor '{monitorId}' did not answer {operation} in time.", ex), null);
            }
            catch (DdcOperationBusyException ex)
            {
                return (new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, ex.Message, ex), null);
            }
            catch (DdcCommandException ex) when (attempt < attempts)
            {
                _log.Information(nameof(MonitorControlService), $"Monitor '{monitorId}' refused {operation} (attempt {attempt} of {attempts}): {ex.Message}");
                await Task.Delay(RetryDelay, cancellationToken);
            }
            catch (DdcCommandException ex)
            {
                return (new MonitorOperationResult(monitorId, MonitorOperationStatus.Failed, ex.Message, ex), null);
            }
        }
    }

    private static DisplayPathBuffer OpenRoute(MonitorSnapshot monitor)
    {
        var display = WindowsMonitorDiscoveryService.EnumerateDisplays()
            .FirstOrDefault(candidate => string.Equals(candidate.DeviceName, monitor.RouteKey, StringComparison.OrdinalIgnoreCase));
        if (display.Handle == 0)
            throw new DdcCommandException($"Display '{monitor.RouteKey}' is not connected.");
        try
        {
            return DisplayPathBuffer.Open(display.Handle, monitor.PhysicalIndex);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            throw new DdcCommandException(ex.Message, ex);
        }
    }

    /// <summary>
    /// The inverse of ToPercent: 50 of maximum 60 gives 30; a percentage above 100 counts as 100,
    /// and a zero maximum gives null.
    /// </summary>
    internal static uint? FromPercent(uint percentage, uint maximum)
        => maximum != 0 ? (uint)Math.Round(Math.Min(percentage, 100u) * (double)maximum / 100d) : null;
}
