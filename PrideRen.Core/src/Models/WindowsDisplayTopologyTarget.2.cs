/*
 * Immutable record of a display target's identity, path, active and primary flags, and
 * availability.
 */
namespace PrideRen.Core.Models;

public sealed record WindowsDisplayTopologyTarget(
    string MonitorId,
    string DisplayName,
    string DisplayPath,
    bool IsActive,
    bool IsPrimary,
    WindowsDisplayTopologyAvailability Availability);
