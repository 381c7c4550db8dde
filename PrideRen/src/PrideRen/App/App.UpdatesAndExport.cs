/*
 * Handles update checks, export of diagnostics and settings through save dialogs, and bounded
 * waits on background tasks and settings flushes. The wait helpers log timeouts and failures
 * instead of throwing. The update and export methods rely on the mainViewModel, appSettings,
 * settingsStore and localLog fields, and most return null when these are not set. Both dialogs are
 * owned by settingsWindow and propose a default name built from a prefix, the current local time
 * and an extension.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using App.Desktop;
using App.Settings;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.App.SystemServices;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.Core.Services;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App;

public partial class App : Application
{
    /// <summary>
    /// Waits for the task up to the given timeout, or BackgroundTaskTimeout if none is given. It
    /// never rethrows: a timeout and any other failure are only logged. After a timeout the task is
    /// left running and is not watched any further.
    /// </summary>
    private static async Task AwaitWithTimeoutAsync(Task task, string operationName, ILocalLog? log, TimeSpan? timeout = null)
    {
        var effectiveTimeout = timeout ?? BackgroundTaskTimeout;
        try
        {
            await task.WaitAsync(effectiveTimeout);
        }
        catch (TimeoutException)
        {
            log?.Error(
                UiStrings.AppLogSource(),
                UiStrings.WaitTimeoutPrefix() + operationName + UiStrings.WaitTimeoutMiddle()
                    + effectiveTimeout.TotalSeconds.ToString(UiStrings.SecondsFormat()) + UiStrings.WaitTimeoutSuffix(),
                null);
        }
        catch (Exception ex)
        {
            log?.Error(UiStrings.AppLogSource(), UiStrings.WaitFailedPrefix() + operationName + UiStrings.WaitFailedSuffix(), ex);
        }
    }

    /// <summary>
    /// Returns null without checking for updates when the view model, settings or log are not yet
    /// set.
    /// </summary>
    private async Task<UpdateInfo?> CheckForUpdatesAsync(bool clearSkippedVersion)
    {
        if (mainViewModel == null || appSettings is null || localLog is null)
        {
            return null;
        }

        // An assembly with no version is treated as 0.0.0.
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        var update = await new UpdateCheckService().CheckForUpdateAsync(currentVersion, localLog, appSettings.UpdateServerUrl, default);
        // The skipped version is cleared only when an update was actually found. A null result
        // keeps the user's earlier skip.
        if (update is not null && clearSkippedVersion)
        {
            appSettings.SkippedUpdateVersion = null;
        }

        // A null update is also passed on, so the view model is told when no update is available.
        mainViewModel.SetAvailableUpdate(update);
        return update;
    }

    /// <summary>
    /// Races the flush against a delay instead of using WaitAsync. On timeout it returns without
    /// awaiting the save, so a later failure of that save is not logged here.
    /// </summary>
    private static async Task FlushSettingsWithTimeoutAsync(SequencedSettingsStore saver, AppSettings settings, ILocalLog? log, TimeSpan? timeout = null)
    {
        var saveTask = saver.FlushAsync(settings, default);
        var completed = await Task.WhenAny(saveTask, Task.Delay(timeout ?? SettingsFlushTimeout));
        if (completed != saveTask)
        {
            log?.Error(
                UiStrings.AppLogSource(),
                UiStrings.SettingsFlushTimeoutPrefix()
                    + (timeout ?? SettingsFlushTimeout).TotalSeconds.ToString(UiStrings.SecondsFormat())
                    + UiStrings.SettingsFlushTimeoutSuffix(),
                null);
            return;
        }

        try
        {
            // The save has already completed at this point. Awaiting it only surfaces its
            // exception so it can be logged.
            await saveTask;
        }
        catch (Exception ex)
        {
            log?.Error(UiStrings.AppLogSource(), UiStrings.SettingsFlushFailed(), ex);
        }
    }

    /// <summary>
    /// Unlike AwaitWithTimeoutAsync, a timeout is logged and then the task is awaited again with no
    /// limit. Its eventual failure is still logged, but this call can then wait indefinitely.
    /// </summary>
    private static async Task AwaitBackgroundTaskAsync(Task task, ILocalLog? log)
    {
        var timedOut = false;
        try
        {
            await task.WaitAsync(BackgroundTaskTimeout);
        }
        catch (TimeoutException)
        {
            timedOut = true;
        }
        catch (Exception ex)
        {
            log?.Error(UiStrings.AppLogSource(), UiStrings.BackgroundTaskFailed(), ex);
        }

        if (!timedOut)
        {
            return;
        }

        log?.Error(
            UiStrings.AppLogSource(),
            UiStrings.BackgroundTaskTimeoutPrefix()
                + BackgroundTaskTimeout.TotalSeconds.ToString(UiStrings.SecondsFormat())
                + UiStrings.BackgroundTaskTimeoutSuffix(),
            null);

        try
        {
            await task;
        }
        catch (Exception ex)
        {
            log?.Error(UiStrings.AppLogSource(), UiStrings.BackgroundTaskFailed(), ex);
        }
    }

    /// <summary>
    /// Returns null if the user cancels. Otherwise it writes the diagnostics file and returns its
    /// path.
    /// </summary>
    private async Task<string?> PromptForExportPathAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = Localizer.Get(UiStrings.ExportDiagnosticsTitleKey()),
            Filter = Localizer.Get(UiStrings.ExportDiagnosticsFilterKey()),
            AddExtension = true,
            DefaultExt = UiStrings.DiagnosticsExtension(),
            FileName = UiStrings.DiagnosticsFileNamePrefix()
                + DateTime.Now.ToString(UiStrings.FileNameDateFormat())
                + UiStrings.DiagnosticsExtension()
        };

        // ShowDialog returns a nullable bool. Both false and null count as cancelled.
        if (dialog.ShowDialog(settingsWindow) != true)
        {
            return null;
        }

        // ShowNotificationAsync performs the export itself. Its exceptions reach the caller.
        await ShowNotificationAsync(dialog.FileName);
        return dialog.FileName;
    }

    /// <summary>
    /// Throws instead of returning null, because by this point the user has already chosen a file.
    /// </summary>
    private async Task ShowNotificationAsync(string filePath)
    {
        if (appSettings is null || settingsStore is null || mainViewModel == null || localLog is null)
        {
            throw new InvalidOperationException(UiStrings.ExportNotReady());
        }

        var settingsDirectory = Path.GetDirectoryName(settingsStore.SettingsPath)
            ?? throw new InvalidOperationException(UiStrings.SettingsDirectoryMissing());
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? UiStrings.UnknownVersion();

        // The monitor snapshots are copied into an array, so the export reflects their state at
        // this moment.
        await DiagnosticExportService.ExportAsync(
            new DiagnosticExportRequest(
                filePath,
                version,
                mainViewModel.IsSimulation,
                appSettings,
                mainViewModel.Monitors.Select(monitor => monitor.Snapshot).ToArray(),
                localLog.Recent,
                settingsDirectory),
            default);

        // Only the file name goes into the log, not the full path.
        localLog.Information(UiStrings.LogSourceDiagnostics(), UiStrings.ExportedToPrefix() + Path.GetFileName(filePath));
    }

    private async Task<string?> ExportSettingsAsync()
    {
        if (appSettings is null || localLog is null)
        {
            return null;
        }

        var dialog = new SaveFileDialog
        {
            Title = Localizer.Get(UiStrings.ExportSettingsTitleKey()),
            Filter = Localizer.Get(UiStrings.ExportSettingsFilterKey()),
            AddExtension = true,
            DefaultExt = UiStrings.SettingsExtension(),
            FileName = UiStrings.SettingsFileNamePrefix()
                + DateTime.Now.ToString(UiStrings.FileNameDateFormat())
                + UiStrings.SettingsExtension()
        };

        if (dialog.ShowDialog(settingsWindow) != true)
        {
            return null;
        }

        // Uses the same serializer options as JsonSettingsStore, so the exported file has the
        // store's own format.
        var json = JsonSerializer.Serialize(appSettings, JsonSettingsStore.SerializerOptions);
        // File.WriteAllTextAsync replaces any existing file the user chose to overwrite.
        await File.WriteAllTextAsync(dialog.FileName, json, default);
        localLog.Information(UiStrings.LogSourceSettings(), UiStrings.ExportedToPrefix() + Path.GetFileName(dialog.FileName));
        return dialog.FileName;
    }
}
