using PrideRen.Core.Models;

namespace App.Displays;

/// <summary>
/// Immutable per-screen snapshot; record equality compares every field, so two snapshots match only
/// when all settings, including the optional mode state, agree.
/// </summary>
internal sealed record DisplaySnapshot(
    string Name,
    string Id,
    string Path,
    string Vendor,
    string Model,
    string Description,
    double? DiagonalInches,
    ConnectorTechnology Connector,
    UintIntPair Current,
    uint CurrentIndex,
    UintIntPair Preferred,
    uint PreferredIndex,
    DisplayScaleState DisplayScale,
    RefreshRateState RefreshRates,
    ResolutionState Resolution,
    HdrState Hdr,
    bool IsPrimary = false,
    DisplayModeState? DisplayModes = null);
