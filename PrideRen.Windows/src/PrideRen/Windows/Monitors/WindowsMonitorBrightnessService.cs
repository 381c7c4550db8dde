using System.Management;
using System.Runtime.InteropServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

/// <summary>
/// Built-in panel brightness through WMI: WmiMonitorBrightness reports the level and
/// WmiMonitorBrightnessMethods sets it. A panel is matched to its WMI instance by the hardware id
/// and instance segments of its display path; when none matches and only one panel is active,
/// that panel is used.
/// </summary>
public sealed class WindowsMonitorBrightnessService : IInternalDisplayBrightnessService
{
    private const string BrightnessQuery = "SELECT InstanceName, Active, CurrentBrightness FROM WmiMonitorBrightness";
    private const string MethodsQuery = "SELECT InstanceName, Active FROM WmiMonitorBrightnessMethods";

    private readonly ILocalLog _log;
    private readonly IWmiRowSource _rows;

    public WindowsMonitorBrightnessService(ILocalLog log, IWmiRowSource? rows = null)
    {
        _log = log;
        _rows = rows ?? new WmiQuery();
    }

    public InternalBrightnessState Read(string monitorId, string displayPath)
    {
        try
        {
            var level = UseRow(BrightnessQuery, displayPath, static row => Convert.ToUInt32(row.GetProperty("CurrentBrightness")));
            var writable = UseRow(MethodsQuery, displayPath, static _ => true) is not null;
            if (level is null)
                return new InternalBrightnessState(false, writable, null, "No WMI brightness instance for this panel.");
            return new InternalBrightnessState(true, writable, Math.Min(level.Value, 100u), writable ? null : "The panel's brightness cannot be set through WMI.");
        }
        catch (Exception ex) when (IsWmiFailure(ex))
        {
            _log.Error(nameof(WindowsMonitorBrightnessService), $"Reading the brightness of '{monitorId}' through WMI failed.", ex);
            return new InternalBrightnessState(false, false, null, ex.Message, IsTransient(ex));
        }
    }

    public MonitorOperationResult Set(string monitorId, string displayPath, uint percentage)
    {
        var level = (byte)Math.Min(percentage, 100u);
        try
        {
            // WmiSetBrightness(Timeout in seconds, Brightness in percent).
            var applied = UseRow(MethodsQuery, displayPath, row =>
            {
                row.InvokeMethod("WmiSetBrightness", [1u, level]);
                return true;
            });
            return applied is null
                ? new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, "No WMI brightness methods for this panel.")
                : new MonitorOperationResult(monitorId, MonitorOperationStatus.Success, $"Brightness set to {level}%.");
        }
        catch (Exception ex) when (IsWmiFailure(ex))
        {
            _log.Error(nameof(WindowsMonitorBrightnessService), $"Setting the brightness of '{monitorId}' through WMI failed.", ex);
            return new MonitorOperationResult(monitorId, MonitorOperationStatus.Failed, ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs use on the panel's active row and disposes every row; null when no row belongs to the
    /// panel.
    /// </summary>
    private T? UseRow<T>(string query, string displayPath, Func<IWmiRow, T> use) where T : struct
    {
        var rows = _rows.Query(query).ToList();
        try
        {
            var active = rows.Where(static row => row.Active).ToList();
            var matches = active.Where(row => MatchesDisplayPath(row.InstanceName, displayPath)).ToList();
            var row = matches.Count == 1 ? matches[0] : matches.Count == 0 && active.Count == 1 ? active[0] : null;
            return row is null ? null : use(row);
        }
        finally
        {
            foreach (var row in rows)
                row.Dispose();
        }
    }

    /// <summary>
    /// A display path such as \\?\DISPLAY#BOE0900#4&amp;1a2b&amp;0&amp;UID265988#{guid} belongs to the
    /// WMI instance DISPLAY\BOE0900\4&amp;1a2b&amp;0&amp;UID265988_0.
    /// </summary>
    internal static bool MatchesDisplayPath(string instanceName, string? displayPath)
    {
        var parts = (displayPath ?? string.Empty).Split('#');
        return parts.Length >= 3
            && instanceName.StartsWith($@"DISPLAY\{parts[1]}\{parts[2]}_", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWmiFailure(Exception ex)
        => ex is ManagementException or COMException or UnauthorizedAccessException or InvalidCastException
            or FormatException or PlatformNotSupportedException or TimeoutException;

    /// <summary>A busy or timed-out WMI provider may answer later; other failures will not change.</summary>
    private static bool IsTransient(Exception ex)
        => ex is ManagementException or COMException or TimeoutException;
}
