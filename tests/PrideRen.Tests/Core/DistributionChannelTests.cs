/*
 * Checks which distribution channel the resolver picks from three inputs: package identity, the
 * installer marker, and the registered install path compared with the running install directory. A
 * packaged build is reported as the store channel.
 */
using PrideRen.Core.Abstractions;

namespace PrideRen.Tests.Core;

public class DistributionChannelTests
{
    private static readonly string InstallDirectory = Path.Combine(Path.GetTempPath(), "PrideRen");

    [Theory]
    [InlineData(true, false, null, DistributionChannel.MicrosoftStore)]
    [InlineData(false, true, "same", DistributionChannel.Installed)]
    [InlineData(false, true, "other", DistributionChannel.Portable)] // a copied install
    [InlineData(false, false, "same", DistributionChannel.Portable)] // no installer marker
    [InlineData(false, true, " ", DistributionChannel.Portable)]
    public void The_channel_follows_package_identity_and_the_installer_registration(
        bool packaged, bool marker, string? registered, DistributionChannel expected)
    {
        // "same" is the install directory upper-cased with a trailing separator, so the Installed
        // row shows the path comparison ignores case and a trailing separator. A blank path does
        // not count as a match.
        var registeredPath = registered switch
        {
            "same" => InstallDirectory.ToUpperInvariant() + Path.DirectorySeparatorChar,
            "other" => Path.Combine(Path.GetTempPath(), "Elsewhere"),
            _ => registered,
        };

        Assert.Equal(expected, DistributionChannelResolver.Resolve(packaged, marker, registeredPath, InstallDirectory));
    }
}
