using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

/// <summary>
/// Applies a software gamma factor to a display through its gamma ramp, and restores the ramp
/// it found there.
/// </summary>
public interface ISoftwareGammaProvider
{
    Task<SoftwareGammaCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> SetFactorAsync(
        MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> RestoreBaselineAsync(MonitorSnapshot target, CancellationToken cancellationToken = default);
}
