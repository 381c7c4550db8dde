/*
 * Lets a caller wait until a usable monitor refresh with a generation newer than its request has
 * completed. OnRefreshCompleted records the highest usable generation and releases the stored
 * waiter once that generation passes the waited-for one.
 */
using System.Threading;
using System.Threading.Tasks;
using PrideRen.App.ViewModels;

namespace App.Settings;

/// <summary>
/// Waits for the first usable monitor refresh generation after a change request.
/// </summary>
internal sealed class RefreshReporter
{
    private readonly object _gate = new();
    /// <summary>
    /// Starting at MinValue means the first usable completion always counts as newer.
    /// </summary>
    private long _lastUsableGeneration = long.MinValue;
    private TaskCompletionSource? _waiter;
    private long _waitingGeneration;

    public Task WaitForGenerationAsync(long requestGeneration, CancellationToken cancellationToken)
    {
        Task completion;
        lock (_gate)
        {
            // Already fresher than the request if a usable refresh completed
            // after the request. Do not return a stale usable generation.
            if (_lastUsableGeneration > requestGeneration)
                return Task.CompletedTask;

            // Only one waiter is kept, and a later call replaces it. Asynchronous continuations
            // keep callers' code from running inside TrySetResult.
            _waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waitingGeneration = requestGeneration;
            completion = _waiter.Task;
        }

        // Cancellation ends only the returned wait. The stored waiter stays in place.
        return completion.WaitAsync(cancellationToken);
    }

    public void OnRefreshCompleted(MonitorRefreshCompletion completion)
    {
        TaskCompletionSource? waiter = null;
        lock (_gate)
        {
            if (completion.Result != MonitorRefreshResult.Usable)
                return;
            // Failed and out-of-order completions are ignored, so _lastUsableGeneration only ever
            // increases.
            if (completion.Generation <= _lastUsableGeneration)
                return;

            _lastUsableGeneration = completion.Generation;
            if (_waiter != null && completion.Generation > _waitingGeneration)
            {
                waiter = _waiter;
                _waiter = null;
            }
        }

        // The waiter is completed after the lock is released.
        waiter?.TrySetResult();
    }
}
