namespace PrideRen.Core.Models;

/// <summary>
/// What a GPU colour provider reports for a display: whether saturation can be set, and its
/// current level within the driver's native range.
/// </summary>
public sealed record GpuColorCapability(
    bool IsSupported,
    string? ProviderName,
    int? CurrentLevel,
    int? MinimumLevel,
    int? MaximumLevel,
    string? Diagnostic = null)
{
    /// <summary>The current level as 0–100 of the native range; null when unknown.</summary>
    public uint? Percentage =>
        IsSupported && CurrentLevel is { } current && MinimumLevel is { } min && MaximumLevel is { } max && max > min
            ? (uint)Math.Clamp(Math.Round((current - min) * 100.0 / (max - min)), 0, 100)
            : null;
}
