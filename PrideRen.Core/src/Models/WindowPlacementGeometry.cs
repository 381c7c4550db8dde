namespace PrideRen.Core.Models;

/// <summary>Geometry of one display: its stable identity, its device path and its current work area.</summary>
public sealed record WindowPlacementGeometry(string DisplayStableId, string DisplayPath, WindowPlacementRect WorkArea);
