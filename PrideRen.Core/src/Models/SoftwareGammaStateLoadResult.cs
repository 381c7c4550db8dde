/*
 * Pairs a loaded gamma state document with a corruption flag and an optional diagnostic.
 */
namespace PrideRen.Core.Models;

public sealed record SoftwareGammaStateLoadResult(
    SoftwareGammaStateDocument Document,
    bool IsCorrupt,
    string? Diagnostic = null);
