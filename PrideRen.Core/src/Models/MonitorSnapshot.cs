namespace PrideRen.Core.Models;

/// <summary>
/// What discovery saw of one monitor: its identity, DDC/CI capabilities and readings, and the
/// Windows display state of the screen it is attached to.
/// </summary>
public sealed record MonitorSnapshot(
    MonitorIdentity Identity,
    MonitorCapabilities Capabilities,
    uint? Brightness,
    byte? CurrentInput,
    string RouteKey,
    int PhysicalIndex,
    DisplayBounds? Bounds,
    double? DiagonalInches,
    bool IsBuiltInDisplay,
    ConnectorTechnology ConnectorTechnology,
    bool IsPrimary,
    DisplayScaleState? DisplayScale,
    RefreshRateState? RefreshRates,
    ResolutionState? Resolution,
    MonitorBrightnessBackend BrightnessBackend,
    bool IsInternalDisplay,
    DisplayModeState? DisplayModes,
    bool IsTransientDiagnostic)
{
    public double? RefreshRateHertz { get; init; } = RefreshRates?.CurrentHertz;

    /// <summary>True when CurrentInput was not read from the monitor but assumed.</summary>
    public bool CurrentInputIsInferred { get; init; }
}
