using System.Windows;
using System.Windows.Threading;
using Adapters;
using App.Desktop;
using App.Settings;
using Microsoft.Win32;
using PrideRen.App.SystemServices;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.Core.Models;
using PrideRen.Windows.SystemServices;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App;

/// <summary>
/// The App's lifetime handlers and the jobs its start hands out by name: the exit and system event
/// handlers, the brightness schedule, the display refreshes for the settings and after a display
/// change or resume, the quit sequence's steps, the manual update check, identify and reset.
/// </summary>
public partial class App
{
    private static IEnumerable<T> EnumerateDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
                yield return match;
            foreach (var descendant in EnumerateDescendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>The flyout's chill button: the one bound to the chill toggle command.</summary>
    private bool IsFlyoutTargetButton(System.Windows.Controls.Primitives.ButtonBase button) =>
        mainViewModel is not null && ReferenceEquals(button.Command, mainViewModel.ToggleChillCommand);

    protected override void OnExit(ExitEventArgs e)
    {
        // Layers are abandoned here only when exit did not come through the quit sequence.
        if (!isExiting)
            _ = applicationLayerCoordinator?.AbandonAsync();

        primaryDisplayWatcher?.Dispose();
        // SystemEvents events are static. Unsubscribing stops callbacks into a tearing-down app.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        displayChangeDebouncer?.Dispose();
        // Cancel comes before Dispose, because a disposed source cannot be cancelled.
        shutdownCts.Cancel();
        shutdownCts.Dispose();

        if (mainViewModel != null)
        {
            mainViewModel.MonitorsRefreshed -= OnSettingsVisibleChanged;
            mainViewModel.LiveRefreshCompleted -= CompleteMonitorRefresh;
        }

        // Exactly one of the scheduler or the bare blocker is disposed here.
        if (sleepPreventionScheduler != null)
            sleepPreventionScheduler.Dispose();
        else
            sleepBlocker?.Dispose();

        powerAutomation?.Dispose();
        sessionSwitchHandler?.Dispose();
        resumeAutomation?.Dispose();
        applicationLayerCoordinator?.Dispose();
        brightnessScheduler?.Dispose();
        hotkeyManager?.Dispose();
        trayIcon?.Dispose();
        osdOverlay?.Dispose();
        identifyOverlay?.Dispose();
        // The single-instance guard is released after the other services are disposed.
        singleInstanceGuard?.Dispose();
        base.OnExit(e);
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Following the system theme: the theme is applied again on the UI thread.
        Dispatcher.Invoke(() => ThemeManager.ApplyTheme(appSettings?.Theme ?? AppTheme.System));
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        localLog?.Error(UiStrings.AppLogSource(), e.Exception.Message, e.Exception);
        // Marking the exception handled keeps the dispatcher, and the tray app, running after it
        // is logged.
        e.Handled = true;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents raises this off the UI thread; the debouncer merges a burst of changes into
        // one refresh.
        Dispatcher.BeginInvoke(() => displayChangeDebouncer?.RequestRefresh());
    }

    private void OnSettingsWindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        TrimMemoryIfIdle();
    }

    private void TrimMemoryIfIdle()
    {
        // Trimming is skipped while either window is visible.
        if (flyoutWindow?.IsVisible == true || settingsWindow?.IsVisible == true)
            return;

        ProcessMemoryTrimmer.TrimCurrentProcess();
    }

    private Task<UpdateInfo?> CheckForUpdatesManuallyAsync()
    {
        return CheckForUpdatesAsync(true);
    }

    private void IdentifyDisplays()
    {
        if (mainViewModel is not null)
            identifyOverlay?.ShowIdentify(mainViewModel.Monitors);
    }

    /// <summary>
    /// The previous scheduler is disposed before its replacement is built, so two never run side
    /// by side.
    /// </summary>
    private BrightnessScheduler CreateBrightnessScheduler(bool wasRunning)
    {
        brightnessScheduler?.Dispose();
        return brightnessScheduler = new BrightnessScheduler(appSettings!, monitorControlService!, GetMonitorGroups,
            RefreshAfterScheduleAsync, localLog!, stateLayerCoordinator!, monitorSnapshotProvider!.GetSnapshots,
            SetAutomationIndicator, null, null, null, null, wasRunning, null);
    }

    private IReadOnlyList<MonitorGroup> GetMonitorGroups()
    {
        // Invoke blocks the calling thread until the UI thread has taken the snapshot.
        return Dispatcher.Invoke(() => mainViewModel!.Monitors
            .Select(monitor => new MonitorGroup(monitor.Id, monitor.Name, monitor.Snapshot.Capabilities.SupportsDdcCi))
            .ToArray());
    }

    private Task RefreshAfterScheduleAsync() =>
        Dispatcher.InvokeAsync(() => mainViewModel!.RefreshAsync(true)).Task.Unwrap();

    private Task<MonitorRefreshCompletion> RefreshMonitorsOnUiAsync() =>
        mainViewModel!.RefreshWithOptions(false, MonitorDetectionMode.Full);

    private async Task<SettingsDisplayRefreshResult> RefreshDisplaysFromSettingsAsync()
    {
        await mainViewModel!.RefreshAsync(false, MonitorDetectionMode.Full);
        // A visible settings window already received the monitors through MonitorsRefreshed.
        return new SettingsDisplayRefreshResult(mainViewModel.Monitors.ToArray(), settingsWindow?.IsVisible == true);
    }

    /// <summary>Resume from sleep: the monitors are detected again before the resume preset.</summary>
    private Task RefreshAfterResumeAsync() =>
        Dispatcher.InvokeAsync(() => mainViewModel!.RefreshAsync(false, MonitorDetectionMode.Full)).Task.Unwrap();

    private async Task SuspendLayersForResumeAsync()
    {
        await (applicationLayerCoordinator?.SuspendAsync() ?? Task.CompletedTask);
        await (brightnessScheduler?.StopAsync() ?? Task.CompletedTask);
    }

    private async Task ResumeLayersAfterResumeAsync()
    {
        await (brightnessScheduler?.ResumeAsync() ?? Task.CompletedTask);
        await (applicationLayerCoordinator?.ResumeAsync() ?? Task.CompletedTask);
    }

    /// <summary>The tray's reset runs the settings window's own reset, with its confirmation.</summary>
    private async Task ResetSettingsFromTrayAsync()
    {
        OpenSettingsSection(SettingsSection.Application);
        if (settingsWindow?.DataContext is SettingsViewModel settingsViewModel)
            await settingsViewModel.ResetSettingsAsync();
    }

    /// <summary>The quit sequence's first step: no session-switch work starts after it, and the refresh loop ends.</summary>
    private void BeginShutdown()
    {
        startupCancelled = true;
        _ = sessionSwitchGate.RunExclusive(shutdownCts.Cancel);
    }

    private Task CloseWindowsAsync()
    {
        flyoutWindow?.CloseForExit();
        settingsWindow?.CloseForExit();
        osdOverlay?.Dispose();
        identifyOverlay?.Dispose();
        trayIcon?.Dispose();
        return Task.CompletedTask;
    }

    private void ObserveTask(Task task)
    {
        task.ContinueWith(
            completed => localLog?.Error(UiStrings.ShutdownCategory(), UiStrings.WindowCloseFailedMessage(), completed.Exception),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void FinalizeShutdown()
    {
        Shutdown();
    }
}
