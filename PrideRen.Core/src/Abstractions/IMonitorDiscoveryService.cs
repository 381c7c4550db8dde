using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

/// <summary>
/// Detection of connected monitors. Implementers may override the mode-aware overload; otherwise
/// the mode is ignored.
/// </summary>
public interface IMonitorDiscoveryService
{
    /// <summary>Compatibility detection: never keeps a stale active monitor after enrichment fails.</summary>
    Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Detection with an explicit mode. By default it falls back to the
    /// compatibility detection.
    /// </summary>
    Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(
        MonitorDetectionMode mode,
        CancellationToken cancellationToken = default)
        => DetectAsync(cancellationToken);
}
