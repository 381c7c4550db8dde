/*
 * Supplies the current application layer configuration as a single snapshot object.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IApplicationLayerConfigurationProvider
{
    ApplicationLayerConfigurationSnapshot GetSnapshot();
}
