/*
 * Names the three distribution channels the application distinguishes: portable, installed,
 * Microsoft Store.
 */
namespace PrideRen.Core.Abstractions;

public enum DistributionChannel
{
    Portable,
    Installed,
    MicrosoftStore,
}
