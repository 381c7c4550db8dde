namespace PrideRen.Core.Models;

/// <summary>
/// Stable Windows-exposed monitor data used to associate a stored profile with a display.
/// This type must not be populated from DDC/CI responses or any LLM-parsed hardware text.
/// </summary>
public sealed record MonitorIdentity(
    string StableId,
    string Manufacturer,
    string ProductCode,
    string? SerialNumber,
    string DisplayPath,
    string DeviceName,
    string FriendlyName,
    string? ReassociationKey = null);
