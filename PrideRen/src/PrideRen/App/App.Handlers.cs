/*
 * Responds to three background events. After a session switch it runs a handler against the
 * current layout sync, logging the reason if the sync does not complete. It saves monitor
 * snapshots to the cache, logging disk failures. On a channel change it runs an update check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Adapters;
using App.Desktop;
using PrideRen.App.SystemServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using UiStrings = global::Resources.UiStrings;

namespace PrideRen.App;

public partial class App : Application
{
    private async Task RunLayoutSyncAfterSessionSwitchAsync(Func<ApplicationLayerCoordinator, Task> handler, SessionSwitchReason reason)
    {
        // The field is read once into a local, so the handler always receives the instance that
        // passed the null check.
        var sync = applicationLayerCoordinator;
        if (sync is null)
            return;

        var completed = await sessionSwitchGate.Read(() => handler(sync)).ConfigureAwait(false);
        // A false result means the wrapped handler did not complete; only then is the switch
        // reason logged.
        if (!completed)
        {
            localLog?.Information(UiStrings.aPS(), $"{UiStrings.aPs()}{reason}{UiStrings.an()}");
        }
    }

    private async Task SaveSnapshotsAsync(IReadOnlyList<MonitorSnapshot> snapshots)
    {
        if (monitorSnapshotCache is null)
            return;

        try
        {
            await monitorSnapshotCache.SaveAsync(snapshots, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            localLog?.Error(UiStrings.aPT(), UiStrings.aPt(), ex);
        }
    }

    private async Task HandleChannelChangeAsync(DistributionChannel channel)
    {
        if (appSettings is null || settingsStore is null)
            return;

        // An assembly without a version is treated as 0.0.0.
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        await new UpdateChecker(null, null).SendHeartbeatAsync(appSettings, version, channel, () => settingsStore.SaveAsync(appSettings), localLog, default);
    }
}
