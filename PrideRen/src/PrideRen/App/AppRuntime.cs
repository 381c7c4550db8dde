/*
 * Drives the application's lifetime: startup parses the launch arguments, may only wait on an
 * already running copy, migrates legacy data, opens the rotating log and then hands the arguments
 * to the launch handler, showing an error dialog and shutting down if that fails. Shutdown stops
 * background work under timeouts, abandons the per-application layers, releases monitors, closes
 * windows and flushes settings, and always finalizes on the dispatcher. Settings can also be
 * imported from a JSON file and merged into the live settings. After the first monitor refresh,
 * startup configuration restores brightness and starts the schedules. A static helper runs one
 * delayed refresh retry.
 */
namespace PrideRen.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using global::Adapters;
using global::App.Desktop;
using global::App.Settings;
using global::App.SingleInstance;
using PrideRen.App.Views;
using PrideRen.App.ViewModels;
using PrideRen.Core;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using StartupEventArgs = System.Windows.StartupEventArgs;
using Task = System.Threading.Tasks.Task;
using Localizer = global::App.Desktop.Localizer;
using UiStrings = global::Resources.UiStrings;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string[] array = e.Args;
        StorageLayout options = StorageLayout.Parse(array);
        // Assigned before the forwarded-command branch, so it is set on every startup path.
        selectedSettingsTarget = options.BrandingVersion;
        // A launch that waits for the running copy to exit does only that, and exits with the code
        // that wait returns, before any log or migration is touched.
        if (Timeouts.HasForwardedCommand(array))
        {
            Shutdown(await RunProbeAsync(null, options.IsIsolatedRequested, null, 1500, null));
            return;
        }
        // Stays false if migration is skipped or fails with an I/O or access error, so nothing is
        // logged for it; any other exception escapes OnStartup.
        bool externalSettingsReset = false;
        if (options.ShouldMigrateLegacyData)
        {
            try
            {
                externalSettingsReset = ProductInfo.MigrateLegacyData(null, null);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        // The log is opened only after migration, so the migration result can be recorded in it.
        localLog = new RotatingFileLog(options.LogDirectory);
        if (externalSettingsReset)
        {
            localLog.Information(UiStrings.LegacyDataCategory(), UiStrings.LegacyDataMigratedMessage());
        }
        // Attached only once the log exists and before launch handling, so earlier failures do not
        // reach this handler.
        base.DispatcherUnhandledException += OnDispatcherUnhandledException;
        try
        {
            await HandleLaunchArgsAsync(array, options);
        }
        catch (Exception exception)
        {
            localLog.Error(UiStrings.StartupCategory(), UiStrings.StartupFailedMessage(), exception);
            string title = Localizer.Get(UiStrings.StartupErrorTitle());
            string text = Localizer.Get(UiStrings.StartupErrorText(), new object[] { exception.Message });
            // If the styled dialog itself throws, the same title and text fall back to a plain
            // error message box, and the app then shuts down with the default exit code.
            try
            {
                ConfirmDialogWindow.Inform(title, text, Localizer.Get(UiStrings.OkButtonLabel()));
            }
            catch
            {
                MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown();
        }
    }

    private async Task RunShutdownSequenceAsync()
    {
        // Started before BeginShutdown and awaited later; with no scheduler a completed task
        // stands in, so the later await returns at once.
        Task listenerTask = brightnessScheduler?.StopAsync() ?? Task.CompletedTask;
        try
        {
            try
            {
                BeginShutdown();
                // Both stops start before either is awaited, so they run concurrently and each is
                // bounded by its own timeout.
                Task? themeTask = sleepPreventionScheduler?.Stop();
                Task? monitorTask = mainViewModel?.StopAsync();
                if (themeTask != null)
                {
                    await AwaitWithTimeoutAsync(themeTask, UiStrings.ThemeRefresherStopLabel(), localLog);
                }
                if (monitorTask != null)
                {
                    await AwaitWithTimeoutAsync(monitorTask, UiStrings.MonitorStopLabel(), localLog);
                }
                await AwaitBackgroundTaskAsync(listenerTask, localLog);
                try
                {
                    if (applicationLayerCoordinator != null)
                    {
                        await applicationLayerCoordinator.AbandonAsync();
                        // isExiting is set only when the layers were abandoned.
                        isExiting = true;
                    }
                }
                catch (Exception ex)
                {
                    localLog?.Error(UiStrings.ShutdownCategory(), UiStrings.LayoutSyncFailedMessage(), ex);
                }
                if (mainViewModel != null)
                {
                    try
                    {
                        // InvokeAsync runs ReleaseAsync on the UI thread and yields its Task,
                        // which is then awaited for at most 30 seconds.
                        Task releaseTask = await base.Dispatcher.InvokeAsync(mainViewModel.ReleaseAsync).Task;
                        await AwaitWithTimeoutAsync(releaseTask, UiStrings.MonitorReleaseLabel(), localLog, TimeSpan.FromSeconds(30.0));
                    }
                    catch (Exception ex)
                    {
                        localLog?.Error(UiStrings.ShutdownCategory(), UiStrings.MonitorReleaseFailedMessage(), ex);
                    }
                }
                try
                {
                    // The close task is only observed, not awaited, so the settings flush does not
                    // wait for windows to finish closing.
                    Task closeTask = await base.Dispatcher.InvokeAsync(CloseWindowsAsync).Task;
                    ObserveTask(closeTask);
                }
                catch (Exception ex)
                {
                    localLog?.Error(UiStrings.ShutdownCategory(), UiStrings.WindowCloseFailedMessage(), ex);
                }
                if (sequencedSettingsStore != null && appSettings != null)
                {
                    await FlushSettingsWithTimeoutAsync(sequencedSettingsStore, appSettings, localLog);
                }
            }
            catch (Exception ex)
            {
                localLog?.Error(UiStrings.ShutdownCategory(), UiStrings.ShutdownFailedMessage(), ex);
            }
        }
        finally
        {
            // Runs in finally, so FinalizeShutdown happens on the dispatcher even when a step
            // above threw.
            await base.Dispatcher.InvokeAsync(FinalizeShutdown);
        }
    }

    /// <summary>
    /// Returns false when services are not ready, the dialog is cancelled, reading or parsing
    /// fails, or the file is unsupported; returns true only after merging and saving.
    /// </summary>
    public async Task<bool> ImportSettingsAsync()
    {
        if (appSettings == null || settingsStore == null || localLog == null)
        {
            return false;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Title = Localizer.Get(UiStrings.ImportSettingsTitle());
        dialog.Filter = Localizer.Get(UiStrings.SettingsFileFilter());
        // A null dialog result counts as cancelled.
        if (!dialog.ShowDialog(settingsWindow).GetValueOrDefault())
        {
            return false;
        }
        AppSettings externalSettings;
        IReadOnlyList<string> warnings;
        try
        {
            string json = await File.ReadAllTextAsync(dialog.FileName);
            externalSettings = JsonSettingsStore.DeserializeSettings(json, out warnings);
        }
        catch (Exception exception) when (exception is JsonException || exception is IOException || exception is UnauthorizedAccessException)
        {
            ConfirmDialogWindow.Inform(Localizer.Get(UiStrings.ImportFailedTitle()), Localizer.Get(UiStrings.ImportFailedText(), new object[] { exception.Message }), Localizer.Get(UiStrings.OkButtonLabel()));
            return false;
        }
        // Deserialization warnings are logged only when parsing succeeded.
        foreach (string warning in warnings)
        {
            localLog.Information(UiStrings.SettingsImportCategory(), warning);
        }
        // Version 19 is accepted and 20 is rejected, as is a null result.
        if (externalSettings == null || externalSettings.Version > 19)
        {
            ConfirmDialogWindow.Inform(Localizer.Get(UiStrings.ImportFailedTitle()), Localizer.Get(UiStrings.ImportUnsupportedText()), Localizer.Get(UiStrings.OkButtonLabel()));
            return false;
        }
        // The file's values are merged into the live settings object, which is then saved; a save
        // failure propagates and the success entry is not logged.
        MergeSettings(appSettings, externalSettings);
        await settingsStore.SaveAsync(appSettings);
        localLog.Information(UiStrings.SettingsImportedCategory(), UiStrings.SettingsImportedPrefix() + Path.GetFileName(dialog.FileName) + UiStrings.SettingsImportedSuffix());
        return true;
    }

    /// <summary>
    /// After the first refresh: the brightness schedule (which first restores the saved
    /// brightness), the per-application layers and the startup preset start.
    /// </summary>
    private async Task ConfigureStartupAsync(StorageLayout options, bool forceRefresh)
    {
        // Missing any dependency skips all startup configuration without error.
        if (mainViewModel == null || appSettings == null || monitorControlService == null || localLog == null || stateLayerCoordinator == null || monitorSnapshotProvider == null)
        {
            return;
        }
        // With cached monitors already shown, the first refresh runs silently.
        await mainViewModel.RefreshAsync(forceRefresh || mainViewModel.Monitors.Count > 0, default(MonitorDetectionMode));
        // Checked after the awaited refresh, so a cancellation during it stops the remaining
        // steps.
        if (startupCancelled)
        {
            return;
        }
        BrightnessScheduler scheduler = CreateBrightnessScheduler(false);
        try
        {
            await scheduler.RestoreBrightnessAsync();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // The schedule loop is not awaited, so startup continues while it runs.
        _ = scheduler.StartAsync();
        applicationLayerCoordinator?.Activate();
        // Preset failures are only logged through the callback, using the exception message as
        // text.
        await StartupPresetApplier.ApplyStartupPreset(appSettings, ApplyPresetOnUiAsync,
            exception => localLog.Error(UiStrings.StartupProfileCategory(), exception.Message, exception));
    }

    /// <summary>
    /// Waits the interval, fetches once, calls onRetry with the fetch's generation only when the
    /// result is not Usable, then always calls onSettled. ConfigureAwait(false) lets continuations
    /// and callbacks run off the UI thread.
    /// </summary>
    private static async Task RetryMonitorRefreshAsync(TimeSpan interval, CancellationToken cancellationToken, Func<Task<MonitorRefreshCompletion>> fetch, Func<long, CancellationToken, Task> onRetry, Func<Task> onSettled)
    {
        // Cancellation during the delay throws here, before any fetch or callback.
        await Task.Delay(interval, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        MonitorRefreshCompletion monitorRefreshCompletion = await fetch().ConfigureAwait(continueOnCapturedContext: false);
        if (monitorRefreshCompletion.Result != MonitorRefreshResult.Usable)
        {
            await onRetry(monitorRefreshCompletion.Generation, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        await onSettled().ConfigureAwait(continueOnCapturedContext: false);
        // Surfaces a cancellation that arrived after the delay, once the fetch and callbacks have
        // finished.
        cancellationToken.ThrowIfCancellationRequested();
    }
}
