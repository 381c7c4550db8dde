/*
 * Names the two ways the tool can be distributed: as a portable copy or as an installed one.
 */
namespace PrideRen.Core.Abstractions;

public enum DistributionChannel
{
    Portable,
    Installed
}
