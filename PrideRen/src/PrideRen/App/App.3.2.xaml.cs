/*
 * Two async helpers: one starts two task factories and completes once both finish, the other waits
 * for the tray to become ready and then for a usable monitor refresh, with both waits cancelled
 * through the shared shutdown token.
 */
using PrideRen.App.ViewModels;
using StringTables;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PrideRen.App;

public partial class App : Application
{
    private static async Task WhenBothAsync(Func<Task> firstTaskFactory, Func<Task> secondTaskFactory)
    {
        Task task = StartTask(firstTaskFactory);
        Task task2 = StartTask(secondTaskFactory);
        // Both tasks start before the await, so they run side by side; WhenAll ends only after
        // both finish, and a fault in either is rethrown here.
        await Task.WhenAll(task2, task).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task WaitForMonitorsAsync()
    {
        CancellationToken cancellationToken = m_shutdownCts.Token;
        // The tray wait comes first; cancelling m_shutdownCts ends either wait with
        // OperationCanceledException.
        await m_trayReady.Task.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await (m_viewModel ?? throw new InvalidOperationException(StringTable.aHU())).WaitForRefreshAsync(MonitorRefreshResult.Usable).WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }
}
