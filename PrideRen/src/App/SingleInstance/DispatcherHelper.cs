/*
 * Runs an update callback on a WPF dispatcher's thread, directly when already on it and otherwise
 * queued at Normal priority, skipping it once shutdown has begun.
 */
using Adapters;

namespace App.SingleInstance;

internal static class DispatcherHelper
{
    public static void ApplyOnDispatcher(
        System.Windows.Threading.Dispatcher dispatcher,
        string key,
        ReleaseVisibilityOption indicator,
        Action<string, ReleaseVisibilityOption> apply)
    {
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            apply(key, indicator);
            return;
        }

        try
        {
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
            {
                // Shutdown can begin between queueing and running, so the check is repeated before
                // applying.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                apply(key, indicator);
            });
        }
        catch (InvalidOperationException)
        {
        }
    }
}
