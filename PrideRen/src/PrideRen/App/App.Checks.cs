/*
 * Reads per-monitor brightness, drives a simulated capture pass through the flyout and settings
 * windows, runs a probe self-check, and refreshes monitors on a five-minute timer. The capture
 * pass first snapshots brightness as a baseline. It then turns chill mode on and off through the
 * flyout button, saving window images along the way. At each step it checks the brightness
 * readings against the chill percent or the baseline. All of this shares the appSettings,
 * mainViewModel, flyoutWindow, settingsWindow and monitorControlService fields, and the periodic
 * refresh skips any tick while either window is visible.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Settings;
using App.SingleInstance;
using PrideRen.App;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.Core.Models;

namespace PrideRen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Queries online monitors one at a time. Any failed read or missing value throws, so a partial
    /// map is never returned; with no online monitors the map is empty.
    /// </summary>
    private async Task<Dictionary<string, uint>> ReadBrightnessSnapshotAsync()
    {
        if (monitorControlService is null || mainViewModel is null)
        {
            throw new InvalidOperationException("Demo mode requires the application view model and monitor service.");
        }

        // Keys are compared ignoring case, so IDs differing only in case share one entry, and the
        // indexer below overwrites rather than throws.
        var brightnessById = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        foreach (var currentItem in mainViewModel.Monitors.Where(monitor => monitor.IsPowerOn))
        {
            var (result, brightness) = await monitorControlService.GetBrightnessAsync(currentItem.Id);
            // The empty property pattern rejects a null brightness and unwraps the nullable value
            // into percent.
            if (result.Status != MonitorOperationStatus.Success || brightness is not { } percent)
            {
                throw new InvalidOperationException($"Could not snapshot brightness for {currentItem.Id}: {result.Message}");
            }

            brightnessById[currentItem.Id] = percent;
        }

        return brightnessById;
    }

    private async Task CaptureSettingsCloseDemoAsync(string SettingsFolder)
    {
        // Copying the field keeps the null check and every later use on the same window instance.
        var settingsWindow = this.settingsWindow;
        if (appSettings is null || mainViewModel is null || flyoutWindow is null
            || settingsWindow?.DataContext is not SettingsViewModel settingsViewModel
            || monitorControlService is null
            || !mainViewModel.IsSimulation)
        {
            throw new InvalidOperationException("Settings-close demo capture could not enter the simulated panel.");
        }

        // Chill is enabled at 0 percent and the settings are reloaded before the flyout shows, so
        // the first activation must read 0.
        appSettings.ShowChillControl = true;
        appSettings.ChillBrightnessPercent = 0;
        mainViewModel.ReloadSettings();
        flyoutWindow.AutoHide = false;
        flyoutWindow.ShowNearNotificationArea();
        // The snapshot is taken before chill is turned on; both restore checks compare against it.
        var snapshot = await ReadBrightnessSnapshotAsync();
        if (snapshot.Count == 0)
        {
            throw new InvalidOperationException("Settings-close demo capture requires at least one display.");
        }

        // The first toggle turns chill on at 0. The second, below, turns it off and expects the
        // baseline. The third turns it on at the new 35.
        InvokeFlyoutButton();
        await ApplyOverlayStateAsync(true);
        var zeroBrightness = await LoadMonitorBrightnessAsync(0);
        ImageExporter.Save(flyoutWindow, Path.Combine(SettingsFolder, "05-desktop-adjusted.png"));
        settingsWindow.SelectSection(SettingsSection.Panel);
        ImageExporter.Save(settingsWindow, Path.Combine(SettingsFolder, "07-settings-window.png"));
        // This must be true while chill is shown and false after hiding, per the check below.
        var chillVisibleBefore = settingsViewModel.IsChillBrightnessPercentVisible;
        settingsViewModel.ChillBrightnessPercent = 35;
        var firstChillBrightness = await LoadMonitorBrightnessAsync(35);
        ImageExporter.Save(settingsWindow, Path.Combine(SettingsFolder, "08-settings-flyout.png"));
        InvokeFlyoutButton();
        await ApplyOverlayStateAsync(false);
        var restoredBrightness = await NormalizeBrightnessAsync(snapshot);
        ImageExporter.Save(flyoutWindow, Path.Combine(SettingsFolder, "09-desktop-before-close.png"));
        InvokeFlyoutButton();
        await ApplyOverlayStateAsync(true);
        var secondChillBrightness = await LoadMonitorBrightnessAsync(35);
        // Hiding the control while chill is active must also restore the baseline, which is the
        // abrupt-close case being checked.
        settingsViewModel.ShowChillControl = false;
        await ApplyOverlayStateAsync(false);
        var finalBrightness = await NormalizeBrightnessAsync(snapshot);
        ImageExporter.Save(flyoutWindow, Path.Combine(SettingsFolder, "10-desktop-returned.png"));
        ImageExporter.Save(settingsWindow, Path.Combine(SettingsFolder, "11-settings-window-after-close.png"));
        if (!chillVisibleBefore
            || settingsViewModel.IsChillBrightnessPercentVisible
            || mainViewModel.ShowChillControl)
        {
            throw new InvalidOperationException("Settings-close demo capture did not exercise and leave chill mode disabled.");
        }

        // Example with baseline {A:70, B:50}: expected 0/0, then 35/35, then 70/50, then 35/35,
        // then 70/50.
        if (!AllValuesMatch(zeroBrightness, 0u)
            || !AllValuesMatch(firstChillBrightness, 35u)
            || !AllValuesMatch(secondChillBrightness, 35u)
            || !SameBrightnessMap(restoredBrightness, snapshot)
            || !SameBrightnessMap(finalBrightness, snapshot))
        {
            throw new InvalidOperationException(
                "Settings-close demo capture did not preserve panel brightness and restore every display after an abrupt close.");
        }

        // The JSON report is written only when every check has passed, since each failure throws
        // first.
        File.WriteAllText(
            Path.Combine(SettingsFolder, "settings-close-demo.json"),
            JsonSerializer.Serialize(
                new
                {
                    Mode = "settings-close-demo",
                    HomeToggleInvokedThroughAutomationPeer = true,
                    PercentVisibleWhileActive = chillVisibleBefore,
                    PercentVisibleAfterHide = settingsViewModel.IsChillBrightnessPercentVisible,
                    HomeControlVisibleAfterHide = mainViewModel.ShowChillControl,
                    Baseline = snapshot,
                    ActiveAtDefaultPercent = zeroBrightness,
                    ActiveAfterPercentChange = firstChillBrightness,
                    ActiveBeforeHide = secondChillBrightness,
                    OffRestored = restoredBrightness,
                    HideRestored = finalBrightness
                },
                new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Waits for the running copy to exit. Returns an exit code: 0 when no other copy was running
    /// (Locked) or it has exited (Unlocked), 1 for any other outcome.
    /// </summary>
    internal static async Task<int> RunProbeAsync(
        Func<SingleInstanceGuard?>? timeoutFactory,
        bool useDefaultTimeout,
        TimeSpan? timeout,
        int attempts,
        Func<ProcessIdentity, TimeSpan, Task<SessionState>>? probeDelegate)
    {
        // If the factory is absent or returns null, a probe is built from useDefaultTimeout.
        // Either probe is disposed when the method ends.
        using var probe = timeoutFactory?.Invoke() ?? new SingleInstanceGuard(useDefaultTimeout);
        var outcome = await probe.WaitUntilExitAsync(
            Timeouts.IdentityQuery,
            timeout ?? Timeouts.InstanceExitWait,
            attempts,
            probeDelegate);
        return outcome is SessionState.Locked or SessionState.Unlocked ? 0 : 1;
    }

    /// <summary>
    /// The first refresh happens five minutes after the start, not immediately.
    /// </summary>
    private async Task PeriodicallyRefreshMonitorsAsync(CancellationToken cancellationToken)
    {
        using var refreshTimer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        // Cancelling the token ends the loop, and the OperationCanceledException is swallowed as a
        // normal stop.
        try
        {
            while (await refreshTimer.WaitForNextTickAsync(cancellationToken))
            {
                // Comparing with != true treats a null window as not visible, so a refresh runs
                // only when neither window is open.
                if (mainViewModel is not null && flyoutWindow?.IsVisible != true && settingsWindow?.IsVisible != true)
                {
                    TrimMemoryIfIdle();
                    _ = await mainViewModel.RefreshAsync(true, MonitorDetectionMode.Fast);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
