using System.Collections.Generic;

namespace PrideRen.Core.Models;

/// <summary>
/// Snapshot of a screen's display resolution: current value and the set of resolutions
/// the panel can run at.
/// </summary>
public sealed record ResolutionState(
    ScreenResolution Current,
    IReadOnlyList<ScreenResolution> AvailableResolutions);

/// <summary>Snapshot of a screen's Windows HDR-streaming state.</summary>
/// <param name="IsSupported">Hardware/driver path is present and Windows reports queryable HDR state.</param>
/// <param name="IsEnabled">HDR streaming is currently active.</param>
/// <param name="IsForceDisabled">Windows rejects queued HDR state changes.</param>
public sealed record HdrState(
    bool IsSupported,
    bool IsEnabled,
    bool IsForceDisabled);
