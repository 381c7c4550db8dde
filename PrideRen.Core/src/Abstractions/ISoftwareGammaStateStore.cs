/*
 * Persists software gamma state. LoadAsync returns a load result rather than the document itself,
 * and SaveAsync reports success as a bool.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface ISoftwareGammaStateStore
{
    Task<SoftwareGammaStateLoadResult> LoadAsync(
        CancellationToken cancellationToken = default);

    Task<bool> SaveAsync(
        SoftwareGammaStateDocument document,
        CancellationToken cancellationToken = default);
}
