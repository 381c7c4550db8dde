using PrideRen.Core.Abstractions;

namespace PrideRen.App.SystemServices;

/// <summary>
/// What each way of installing the program allows for updates.
/// </summary>
internal static class DistributionChannelPolicy
{
    /// <summary>
    /// Only an installed copy replaces itself by running the new installer; a portable copy and a
    /// store package only point at the release page.
    /// </summary>
    public static bool AllowsInstallerSelfUpdate(DistributionChannel channel) => channel == DistributionChannel.Installed;
}
