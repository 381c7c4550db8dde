/*
 * Holds one display's identity, connector, source and target path ids, and optional scale,
 * refresh, resolution, mode and HDR state as an immutable record, with aliases and accessor
 * methods that return those fields unchanged.
 */
using PrideRen.Core.Models;

namespace App.Displays;

/// <summary>
/// As a positional record, two snapshots are equal only when every field matches, nullable state
/// objects included; callers may omit the last two parameters.
/// </summary>
internal sealed record DisplaySnapshot(
    string DeviceName,
    string DevicePath,
    string FriendlyName,
    string Manufacturer,
    string ProductCode,
    string SerialNumber,
    double? RefreshRateHertz,
    ConnectorTechnology Connector,
    LUID SourceAdapter,
    uint SourceId,
    LUID TargetAdapter,
    uint TargetId,
    DisplayScaleState? DisplayScale,
    RefreshRateState? RefreshRates,
    ResolutionState? Resolution,
    HdrState? InitialHdrState,
    bool IsInternalPanel = false,
    DisplayModeState? DisplayModes = null)
{
    /// <summary>
    /// Both properties are aliases, so RouteKey is exactly DeviceName and DisplayPath is exactly
    /// DevicePath.
    /// </summary>
    public string RouteKey => DeviceName;
    public string DisplayPath => DevicePath;

    public string GetName() => DeviceName;
    public string GetDevicePath() => DevicePath;
    public string GetFriendlyName() => FriendlyName;
    public string GetVendor() => Manufacturer;
    public string GetModel() => ProductCode;
    public string GetSerialNumber() => SerialNumber;
    /// <summary>The catalog reads no physical size, so there is no diagonal to report.</summary>
    public double? GetDiagonalInches() => null;
    public ConnectorTechnology GetConnector() => Connector;
    /// <summary>True for a built-in panel, which discovery reads through firmware, not DDC/CI.</summary>
    public bool GetIsInternalPanel() => IsInternalPanel;
    /// <summary>
    /// An adapter LUID paired with an id names a source or target in Windows display configuration;
    /// an id alone means something only within its adapter.
    /// </summary>
    public LUID GetSourceAdapter() => SourceAdapter;
    public uint GetSourceId() => SourceId;
    public LUID GetTargetAdapter() => TargetAdapter;
    public uint GetTargetId() => TargetId;
}
