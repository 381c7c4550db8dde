/*
 * Launcher that never starts anything and always reports Started as false.
 */
namespace PrideRen.Core.Services;

public sealed class NoOpApplicationLauncher : IApplicationLauncher
{
    public ApplicationLaunchResult TryLaunch(string normalizedExecutablePath)
    {
        return new ApplicationLaunchResult(false, AppStrings.NoOpLaunchMessage(), null);
    }
}
