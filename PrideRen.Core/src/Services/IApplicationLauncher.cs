/*
 * Launches applications from a normalized executable path. The default method maps an identity
 * onto that path overload.
 */
namespace PrideRen.Core.Services;

using PrideRen.Core.Models;

public interface IApplicationLauncher
{
    ApplicationLaunchResult TryLaunch(string normalizedExecutablePath);

    public ApplicationLaunchResult TryLaunch(WindowPlacementApplicationIdentity identity)
    {
        // Only the default identity kind is launched by path. Any other kind returns a not-started
        // result without calling TryLaunch.
        if (identity.Kind != default)
        {
            return new ApplicationLaunchResult(false, AppStrings.UnsupportedIdentityLaunchMessage(), null);
        }

        return TryLaunch(identity.ExecutablePath);
    }
}
