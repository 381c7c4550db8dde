/*
 * Builds monitor snapshots with defaults and keeps a fake monitor stack in memory. Its discovery
 * returns a copy of Detected, and its control writes to and reads from a dictionary keyed by
 * monitor id and setting name. Every set and get is logged to Calls in a fixed text form that
 * tests compare exactly. Status decides whether a set is stored and what the set reports.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Tests.Core;

/// <summary>Builds monitor snapshots the way discovery reports them.</summary>
internal static class Snapshots
{
    /// <summary>
    /// The identity's device name is built as route key, backslash, physical index, so the defaults
    /// give route\0, which is the form the profile tests store as LastKnownDeviceName. supportsDdc
    /// drives the first and third capability flags, the second flag is always true, and brightness
    /// is fixed at 50.
    /// </summary>
    public static MonitorSnapshot Monitor(
        string stableId,
        string manufacturer = "ACM",
        string productCode = "1234",
        string? serial = null,
        string displayPath = "path-1",
        string friendlyName = "",
        string routeKey = "route",
        int physicalIndex = 0,
        IReadOnlyList<InputSource>? inputs = null,
        ResolutionState? resolution = null,
        DisplayBounds? bounds = null,
        byte? currentInput = null,
        bool supportsDdc = true,
        bool inputsAreFallback = false) =>
        new(
            new MonitorIdentity(stableId, manufacturer, productCode, serial, displayPath, $@"{routeKey}\{physicalIndex}", friendlyName),
            new MonitorCapabilities(supportsDdc, true, supportsDdc, inputs ?? [], "", InputSourcesAreFallback: inputsAreFallback),
            50, currentInput, routeKey, physicalIndex, bounds, null, false, ConnectorTechnology.Hdmi, false,
            null, null, resolution, MonitorBrightnessBackend.DdcCi, false, null, false);
}

/// <summary>A monitor stack held in memory: discovery returns Detected, control reads and writes Values.</summary>
internal sealed class FakeMonitors : IMonitorDiscoveryService, IMonitorControlService
{
    public List<MonitorSnapshot> Detected { get; } = [];
    /// <summary>
    /// Keyed by monitor id and setting name. The setting names are brightness, input, power, or vcp
    /// followed by the code as two upper-case hex digits.
    /// </summary>
    public Dictionary<(string Id, string Setting), uint> Values { get; } = [];
    /// <summary>
    /// Entries read "set {setting} {id} {value}" or "get {setting} {id}". Tests assert on the exact
    /// strings and on their order.
    /// </summary>
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Applies to every set: any status other than Success is returned as-is and leaves Values
    /// unchanged.
    /// </summary>
    public MonitorOperationStatus Status { get; set; } = MonitorOperationStatus.Success;
    /// <summary>
    /// Counts discovery calls so tests can see when a service detects again.
    /// </summary>
    public int DetectCount { get; private set; }

    public Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(CancellationToken cancellationToken = default)
    {
        DetectCount++;
        // ToArray hands out a separate array, so adding to Detected later does not change a list
        // already returned.
        return Task.FromResult<IReadOnlyList<MonitorSnapshot>>(Detected.ToArray());
    }

    public Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default) =>
        Set(monitorId, "brightness", value);

    public Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default) =>
        Set(monitorId, "input", value);

    /// <summary>
    /// Power is stored as 1 for on and 0 for off.
    /// </summary>
    public Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default) =>
        Set(monitorId, "power", powerOn ? 1u : 0u);

    /// <summary>
    /// Feature codes become vcp plus two hex digits; for example, code 0x10 is stored under
    /// "vcp10".
    /// </summary>
    public Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint percentage, CancellationToken cancellationToken = default) =>
        Set(monitorId, $"vcp{code:X2}", percentage);

    public Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Get(monitorId, "brightness"));

    public Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default)
    {
        var (result, value) = Get(monitorId, "input");
        return Task.FromResult((result, (byte?)value));
    }

    public Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken = default) =>
        Task.FromResult(Get(monitorId, $"vcp{code:X2}"));

    private Task<MonitorOperationResult> Set(string id, string setting, uint value)
    {
        Calls.Add($"set {setting} {id} {value}");
        if (Status == MonitorOperationStatus.Success)
            Values[(id, setting)] = value;
        return Task.FromResult(new MonitorOperationResult(id, Status, setting));
    }

    private (MonitorOperationResult, uint?) Get(string id, string setting)
    {
        Calls.Add($"get {setting} {id}");
        // A setting that was never stored reads back as Unavailable with a null value, which is
        // also how an unknown monitor id behaves.
        return Values.TryGetValue((id, setting), out var value)
            ? (new MonitorOperationResult(id, MonitorOperationStatus.Success, setting), value)
            : (new MonitorOperationResult(id, MonitorOperationStatus.Unavailable, setting), null);
    }
}
