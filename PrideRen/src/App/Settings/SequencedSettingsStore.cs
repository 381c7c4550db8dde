/*
 * Wraps another settings store so that saves and clears run one at a time, in the order they were
 * requested. Each request chains onto a shared pending task under a lock and waits for the
 * previous operation, whether it succeeded or failed. Loads skip the chain. FlushAsync queues a
 * final save and closes the store, so later saves and clears return faulted tasks. Failures go to
 * an optional error callback and are also rethrown to the caller.
 */
namespace App.Settings;

internal sealed class SequencedSettingsStore : PrideRen.Core.Abstractions.ISettingsStore
{
    private readonly PrideRen.Core.Abstractions.ISettingsStore innerStore;
    private readonly object gate = new();
    private readonly System.Action<System.Exception> reportError;
    /// <summary>
    /// Tail of the operation chain: each new save or clear waits on it and then replaces it. It
    /// starts completed, so the first request runs at once.
    /// </summary>
    private System.Threading.Tasks.Task pendingTask = System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Set by the first flush and returned to every later flush call.
    /// </summary>
    private System.Threading.Tasks.Task flushTask;
    private bool closed;

    public SequencedSettingsStore(PrideRen.Core.Abstractions.ISettingsStore store, System.Action<System.Exception> reportError = null)
    {
        innerStore = store ?? throw new System.ArgumentNullException(Resources.UiStrings.aMv());
        this.reportError = reportError;
    }

    public string SettingsPath => innerStore.SettingsPath;

    public System.Threading.Tasks.Task<PrideRen.Core.Models.AppSettings> LoadAsync(global::System.Threading.CancellationToken cancellationToken = default)
        => innerStore.LoadAsync(cancellationToken);

    public System.Threading.Tasks.Task SaveAsync(PrideRen.Core.Models.AppSettings settings, System.Threading.CancellationToken cancellationToken = default)
    {
        global::System.ArgumentNullException.ThrowIfNull(settings, Resources.UiStrings.M());
        lock (gate)
        {
            // Once closed, the caller gets an already-faulted task instead of an exception thrown
            // here.
            if (closed) return CreateFailedTask(Resources.UiStrings.aMW());
            var task = SaveAfterAsync(pendingTask, settings, cancellationToken);
            // ObserveFaults returns this same task with a fault-reading continuation attached, so
            // the caller still sees the exception.
            pendingTask = ObserveFaults(task);
            return task;
        }
    }

    public System.Threading.Tasks.Task ClearAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            if (closed) return CreateFailedTask(Resources.UiStrings.aMw());
            var task = ClearAfterAsync(pendingTask, cancellationToken);
            pendingTask = ObserveFaults(task);
            return task;
        }
    }

    public System.Threading.Tasks.Task FlushAsync(PrideRen.Core.Models.AppSettings settings, global::System.Threading.CancellationToken cancellationToken = default)
    {
        global::System.ArgumentNullException.ThrowIfNull(settings, Resources.UiStrings.aMX());
        lock (gate)
        {
            // A repeated flush returns the first flush's task and ignores its own settings
            // argument.
            if (flushTask is not null) return flushTask;
            // Closing before the final save is queued means no save or clear can be chained after
            // it.
            closed = true;
            var finalTask = SaveAfterAsync(pendingTask, settings, cancellationToken);
            pendingTask = ObserveFaults(finalTask);
            flushTask = ObserveFaults(finalTask);
            return flushTask;
        }
    }

    private async global::System.Threading.Tasks.Task SaveAfterAsync(System.Threading.Tasks.Task previousSave, PrideRen.Core.Models.AppSettings settings, global::System.Threading.CancellationToken cancellationToken)
    {
        // A failure in the previous operation does not stop this one, because that operation
        // already reported and rethrew its own failure.
        await WaitIgnoringFailureAsync(previousSave).ConfigureAwait(false);
        try
        {
            await innerStore.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        }
        catch (global::System.Exception exception)
        {
            Report(exception);
            throw;
        }
    }

    private async global::System.Threading.Tasks.Task ClearAfterAsync(System.Threading.Tasks.Task previousSave, global::System.Threading.CancellationToken cancellationToken)
    {
        await WaitIgnoringFailureAsync(previousSave).ConfigureAwait(false);
        try
        {
            await innerStore.ClearAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (global::System.Exception exception)
        {
            Report(exception);
            throw;
        }
    }

    private static async global::System.Threading.Tasks.Task WaitIgnoringFailureAsync(System.Threading.Tasks.Task previousSave)
    {
        try
        {
            await previousSave.ConfigureAwait(false);
        }
        catch (global::System.Exception)
        {
        }
    }

    private System.Threading.Tasks.Task CreateFailedTask(string message)
    {
        var task = global::System.Threading.Tasks.Task.FromException(new global::System.InvalidOperationException(message));
        // Reported at once, even if the caller never awaits the returned task.
        Report(task.Exception.InnerException);
        return ObserveFaults(task);
    }

    private void Report(global::System.Exception exception)
    {
        try
        {
            // Exceptions from the error callback are swallowed, so reporting never replaces the
            // original failure.
            reportError?.Invoke(exception);
        }
        catch (global::System.Exception)
        {
        }
    }

    private static global::System.Threading.Tasks.Task ObserveFaults(global::System.Threading.Tasks.Task task)
    {
        // OnlyOnFaulted runs this continuation only on failure, and reading Exception marks the
        // fault as observed.
        _ = task.ContinueWith(
            static completed => completed.Exception,
            global::System.Threading.CancellationToken.None,
            global::System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted
                | global::System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
            global::System.Threading.Tasks.TaskScheduler.Default);
        return task;
    }
}
