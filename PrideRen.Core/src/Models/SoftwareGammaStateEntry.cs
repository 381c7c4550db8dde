/*
 * Per-context gamma record pairing a baseline ramp with the last verified ramp and factor, plus
 * pending-intent and recovery flags.
 */
namespace PrideRen.Core.Models;

public sealed record SoftwareGammaStateEntry(
    int SchemaVersion,
    SoftwareGammaStateContext Context,
    SoftwareGammaRamp Baseline,
    SoftwareGammaRamp LastVerifiedActual,
    double LastVerifiedFactor,
    SoftwareGammaPendingIntent? PendingIntent = null,
    bool RecoveryRequired = false,
    string? Diagnostic = null);
