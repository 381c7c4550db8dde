/*
 * Coordinates ordinary asynchronous work with exclusive operations using one lock, a count of
 * running ordinary jobs and an exclusive flag. Ordinary work enters through
 * ExecuteLocked(Func<Task>), which refuses to start while the flag is set and otherwise counts
 * itself until it finishes. The exclusive methods set the flag under the lock and return a task
 * that completes once that count drains to zero, so callers can wait for running jobs first.
 * ExecuteLocked<T> lets a caller read the flag and act on it atomically.
 */
namespace App.SingleInstance;

internal sealed class AsyncGate
{
    public T ExecuteLocked<T>(Func<bool, T> work)
    {
        lock (syncRoot)
        {
            return work(exclusive);
        }
    }

    public Task ExecuteExclusive(Action action)
    {
        lock (syncRoot)
        {
            exclusive = true;
            action();
            return activeCount == 0
                ? Task.CompletedTask
                : (drained ?? (drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))).Task;
        }
    }

    public async Task ExecuteExclusiveAsync(Action action, Func<Task> work)
    {
        bool wasExclusive;
        Task drainTask;
        lock (syncRoot)
        {
            wasExclusive = exclusive;
            exclusive = true;
            action();
            drainTask = activeCount == 0
                ? Task.CompletedTask
                : (drained ?? (drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))).Task;
        }

        try
        {
            await drainTask.ConfigureAwait(false);
            await work().ConfigureAwait(false);
        }
        finally
        {
            lock (syncRoot)
            {
                // Restoring the previous flag in finally lets ordinary work resume even when the
                // exclusive work throws.
                exclusive = wasExclusive;
            }
        }
    }

    public async Task<bool> ExecuteLocked(Func<Task> work)
    {
        lock (syncRoot)
        {
            if (exclusive)
            {
                return false;
            }

            activeCount++;
        }

        try
        {
            await work().ConfigureAwait(false);
            return true;
        }
        finally
        {
            TaskCompletionSource? completion = null;
            lock (syncRoot)
            {
                if (--activeCount == 0)
                {
                    completion = drained;
                    drained = null;
                }
            }

            // The waiting task is completed only after leaving the lock, so nothing it triggers
            // runs while syncRoot is held.
            completion?.TrySetResult();
        }
    }

    private readonly object syncRoot = new object();
    private bool exclusive;
    private int activeCount;
    private TaskCompletionSource? drained;
}
