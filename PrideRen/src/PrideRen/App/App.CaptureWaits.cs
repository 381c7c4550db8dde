/*
 * Polls shared app state until it matches an expected value, waiting at most 15 seconds and
 * checking every 20 ms. The brightness waits re-read a per-monitor snapshot on each pass and, on
 * timeout, read it once more so the exception message carries the last observed map. The overlay
 * wait checks the main view model's chill state instead of a snapshot. WhenAllAsync starts two
 * task factories on the thread pool so they run concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PrideRen.App.ViewModels;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App;

public partial class App : Application
{
    private static async Task WhenAllAsync(Func<Task> firstTaskFactory, Func<Task> secondTaskFactory)
    {
        // Both factories are started before anything is awaited, so they overlap; the combined
        // await faults if either task faults.
        var firstTask = StartTask(firstTaskFactory);
        var secondTask = StartTask(secondTaskFactory);
        await Task.WhenAll(secondTask, firstTask).ConfigureAwait(false);
    }

    private static Task StartTask(Func<Task> taskFactory) => Task.Run(taskFactory);

    private async Task WaitForMonitorsReadyAsync()
    {
        // Completes with the first usable monitor refresh (CompleteMonitorRefresh); exit cancels the wait.
        await initialRefreshReady.Task.WaitAsync(shutdownCts.Token).ConfigureAwait(false);
    }

    private async Task<Dictionary<string, uint>> LoadMonitorBrightnessAsync(uint requestId)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            var snapshot = await ReadBrightnessSnapshotAsync();
            // An empty snapshot never succeeds, so polling continues until monitors report; for
            // requestId 7, {A:7, B:7} returns while {A:7, B:6} keeps waiting.
            if (snapshot.Count > 0 && snapshot.Values.All(value => value == requestId))
            {
                return snapshot;
            }

            await Task.Delay(20);
        }

        // A fresh read after the deadline puts the latest observed map into the exception message.
        var lastSnapshot = await ReadBrightnessSnapshotAsync();
        throw new TimeoutException(
            $"{UiStrings.BrightnessTimeoutPrefix()}{JsonSerializer.Serialize(lastSnapshot)}{UiStrings.BrightnessTimeoutExpected()}{requestId}{UiStrings.BrightnessTimeoutSuffix()}");
    }

    private async Task<Dictionary<string, uint>> NormalizeBrightnessAsync(IReadOnlyDictionary<string, uint> expectedValues)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            var snapshot = await ReadBrightnessSnapshotAsync();
            // Unlike LoadMonitorBrightnessAsync, each monitor may expect a different value, so the
            // whole map is compared.
            if (SameBrightnessMap(snapshot, expectedValues))
            {
                return snapshot;
            }

            await Task.Delay(20);
        }

        var lastSnapshot = await ReadBrightnessSnapshotAsync();
        throw new TimeoutException(string.Concat(
            UiStrings.BrightnessMapTimeoutPrefix(),
            JsonSerializer.Serialize(lastSnapshot),
            UiStrings.BrightnessMapTimeoutSuffix()));
    }

    private async Task ApplyOverlayStateAsync(bool targetChillState)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            // A null view model never matches, and the state only counts once CanToggleChill is
            // also true.
            if (mainViewModel?.IsChillActive == targetChillState && mainViewModel.CanToggleChill)
            {
                return;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException(
            $"{UiStrings.ChillTimeoutPrefix()}{targetChillState}{UiStrings.ChillTimeoutSuffix()}");
    }
}
