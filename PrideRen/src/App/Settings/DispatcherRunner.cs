/*
 * Runs apply with the device name and indicator on the dispatcher's thread. It calls apply
 * directly when already on that thread and otherwise queues it at Normal priority. It does nothing
 * once dispatcher shutdown has begun.
 */
using System;
using App.Desktop;
using Wpf = System.Windows;

namespace App.Settings;

internal static class DispatcherRunner
{
    public static void InvokeOnDispatcher(
        Wpf.Threading.Dispatcher dispatcher,
        string requestedDeviceName,
        AutomationIndicator indicator,
        Action<string, AutomationIndicator> apply)
    {
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;
        if (dispatcher.CheckAccess())
        {
            // On the dispatcher thread the call is synchronous, so its effect is visible before
            // this method returns.
            apply(requestedDeviceName, indicator);
            return;
        }

        try
        {
            // BeginInvoke does not wait, so the method returns before apply runs.
            dispatcher.BeginInvoke(
                Wpf.Threading.DispatcherPriority.Normal,
                () =>
                {
                    // Shutdown is checked again because it can begin between queueing and
                    // execution.
                    if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                        apply(requestedDeviceName, indicator);
                });
        }
        catch (InvalidOperationException)
        {
            // Shutdown won the race between the shutdown check above and BeginInvoke.
        }
    }
}
