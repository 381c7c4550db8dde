/*
 * Async helpers of the application class cover delayed and periodic monitor refreshes, shutdown,
 * waiting for another instance to exit, session switches and snapshot saving. A delayed refresh
 * waits, refreshes, applies any result that is not usable, then runs the finish step. Shutdown
 * abandons the layer coordinator and then completes on the dispatcher, even when abandoning fails.
 * The periodic refresh runs every five minutes but skips ticks while either window is visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Adapters;
using App.SingleInstance;
using Microsoft.Win32;
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;
using StringTables;
namespace PrideRen.App;

public partial class App : Application
{
    private static async Task RunDelayedRefreshAsync(
        TimeSpan delay,
        CancellationToken cancellationToken,
        Func<Task<MonitorRefreshCompletion>> refreshAsync,
        Func<long, CancellationToken, Task> applyAsync,
        Func<Task> finishAsync)
    {
        // Cancellation during the delay throws here, so refresh, apply and finish are all skipped.
        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

        MonitorRefreshCompletion completion = await refreshAsync().ConfigureAwait(false);

        // A usable result needs no apply step; any other result passes its generation and the
        // token on to the apply step.
        if (completion.Result != MonitorRefreshResult.Usable)
        {
            await applyAsync(completion.Generation, cancellationToken).ConfigureAwait(false);
        }

        await finishAsync().ConfigureAwait(false);

        // Cancellation is checked only after finishing, so a cancel requested after the delay
        // still lets refresh, apply and finish complete before the caller sees
        // OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private async Task AbandonLayersAndShutdownAsync()
    {
        try
        {
            try
            {
                if (_layerCoordinator != null)
                {
                    await _layerCoordinator.AbandonAsync();

                    // The flag is set only when AbandonAsync returns without throwing.
                    _layersAbandoned = true;
                }
            }
            catch (Exception abandonError)
            {
                _localLog?.Error(StringTable.aGn(), StringTable.aGO(), abandonError);
            }
        }
        finally
        {
            // Runs in finally, so CompleteShutdown reaches the dispatcher thread even when
            // abandoning threw and was logged.
            await Dispatcher.InvokeAsync(CompleteShutdown);
        }
    }

    internal static async Task<int> RunSecondaryInstanceAsync(
        Func<SingleInstanceGuard>? guardFactory,
        bool isolated,
        TimeSpan? timeout,
        int maxAttempts,
        Func<FetchRequest, TimeSpan, Task<SessionState>> waitAsync)
    {
        using SingleInstanceGuard guard = guardFactory?.Invoke() ?? new SingleInstanceGuard(isolated);

        SessionState state = await guard.WaitUntilExitAsync(
            StringTable.afF(),
            timeout ?? Timeouts.InstanceExitWait,
            maxAttempts,
            waitAsync);

        // Both Locked and Unlocked give exit code 0; any other state gives 1.
        bool succeeded = state is SessionState.Locked or SessionState.Unlocked;

        return succeeded ? 0 : 1;
    }

    private async Task RunPeriodicRefreshAsync(CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromMinutes(5));

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (_viewModel == null || (_mainWindow?.IsVisible ?? false) || (_settingsWindow?.IsVisible ?? false))
                {
                    continue;
                }

                BeginBackgroundRefresh();

                // The default token means the loop's cancellation does not interrupt a running
                // refresh; it takes effect at the next timer wait.
                await _viewModel.RefreshAsync(true, default);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task HandleSessionSwitchAsync(Func<ApplicationLayerCoordinator, Task> handler, SessionSwitchReason reason)
    {
        // The field is read once, so the null check and the lambda use the same coordinator even
        // if the field changes.
        ApplicationLayerCoordinator? coordinator = _layerCoordinator;

        if (coordinator == null)
        {
            return;
        }

        bool handled = await _sessionGate.TryRunAsync(() => handler(coordinator)).ConfigureAwait(false);

        // A false result means the gate did not run the handler, so the switch reason is logged.
        if (!handled)
        {
            _localLog?.Information(StringTable.aGo(), $"{StringTable.aGP()}{reason}{StringTable.y()}");
        }
    }

    private async Task SaveSnapshotCacheAsync(IReadOnlyList<MonitorSnapshot> snapshots)
    {
        if (_snapshotCacheStore is null)
        {
            return;
        }

        // Only IO and access errors are logged here; other exceptions propagate to the caller.
        try
        {
            await _snapshotCacheStore.SaveAsync(snapshots, default(CancellationToken));
        }
        catch (Exception saveError) when (saveError is IOException || saveError is UnauthorizedAccessException)
        {
            _localLog?.Error(StringTable.aGp(), StringTable.aGQ(), saveError);
        }
    }
}
