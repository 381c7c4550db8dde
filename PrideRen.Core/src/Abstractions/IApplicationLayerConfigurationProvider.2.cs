/*
 * Supplies application-layer configuration as a snapshot object, fetched on demand by callers.
 */
namespace PrideRen.Core.Abstractions;

public interface IApplicationLayerConfigurationProvider
{
    ApplicationLayerConfigurationSnapshot GetSnapshot();
}
