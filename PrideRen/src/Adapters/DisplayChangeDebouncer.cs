namespace Adapters
{
    /// <summary>
    /// Merges bursts of RequestRefresh calls into one refresh that runs after `delay` passes with
    /// no newer request. At most one worker runs at a time, so refreshes never overlap.
    /// </summary>
    internal sealed class DisplayChangeDebouncer : System.IDisposable
    {
        private readonly System.TimeSpan delay;
        private readonly System.Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> delayAsync;
        private readonly System.Func<System.Threading.Tasks.Task> refresh;
        private readonly System.Action<string>? log;
        private readonly System.Action<System.Exception>? onRefreshFailure;
        private readonly System.Action? beforeWorkerBecomesIdle;
        private readonly object gate = new();
        private System.Threading.CancellationTokenSource? pendingDelay;
        private bool workerRunning;
        private long generation;
        private bool disposed;

        /// <summary>
        /// The only constructor: the delay and the refresh work are injected, together with the
        /// optional diagnostics and error sinks.
        /// </summary>
        public DisplayChangeDebouncer(System.TimeSpan delay, System.Func<System.Threading.Tasks.Task> refresh,
            System.Action<string>? log = null, System.Action<System.Exception>? onRefreshFailure = null,
            System.Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task>? delayAsync =
                null, System.Action? beforeWorkerBecomesIdle = null)
        {
            // A zero or negative delay is rejected.
            if (delay <= System.TimeSpan.Zero)
                throw new System.ArgumentOutOfRangeException(nameof(delay));

            System.ArgumentNullException.ThrowIfNull(refresh);

            this.delay = delay;
            this.refresh = refresh;
            this.log = log;
            this.onRefreshFailure = onRefreshFailure;
            // An injected delay that ignores the token and completes anyway still cannot refresh a
            // stale generation, because the generation check after the wait catches it.
            this.delayAsync = delayAsync ?? (static (time, token) => System.Threading.Tasks.Task.Delay(time, token));
            this.beforeWorkerBecomesIdle = beforeWorkerBecomesIdle;
        }

        public void RequestRefresh()
        {
            long requested;
            lock (gate)
            {
                if (disposed)
                    return;
                var self = this;
                var next = generation + 1;
                self.generation = next;
                requested = next;
                //Each new display change supersedes whatever refresh the previous one had already
                //scheduled: its Task.Delay is cancelled now, so the worker starts a new wait for the
                //newest generation instead of refreshing for the outdated one.
                pendingDelay?.Cancel();
                //Only one worker task is ever running: if one is already in flight it will notice the
                //generation bump we just made and refresh once more instead of starting a second,
                //concurrent worker.
                if (!workerRunning)
                {
                    workerRunning = true;
                    _ = RunRefreshLoopAsync();
                }
            }

            // Logged outside the lock, so the log sink never runs while gate is held.
            log?.Invoke($"display_signature_refresh_scheduled delay_ms={delay.TotalMilliseconds} generation={requested}");
        }

        /// <summary>
        /// The single worker task, spawned by the first <see cref="RequestRefresh"/> and kept alive for
        /// as long as more changes keep arriving. Each pass claims the current generation and a fresh
        /// <see cref="System.Threading.CancellationTokenSource"/> under the same lock every
        /// <see cref="RequestRefresh"/> takes, then waits out one full debounce (<see cref="delayAsync"/>).
        /// A cancelled wait simply starts a new pass for the newest generation. Otherwise it refreshes
        /// for real and re-checks once the refresh returns. The worker clears
        /// <see cref="workerRunning"/> itself only once a pass finds no newer generation; otherwise it
        /// waits again on that newer generation.
        /// </summary>
        private async System.Threading.Tasks.Task RunRefreshLoopAsync()
        {
            while (true)
            {
                long claimed;
                System.Threading.CancellationTokenSource tokenSource;
                lock (gate)
                {
                    if (disposed)
                    {
                        workerRunning = false;
                        return;
                    }

                    claimed = generation;
                    tokenSource = new System.Threading.CancellationTokenSource();
                    pendingDelay = tokenSource;
                }

                try
                {
                    // ConfigureAwait(false) keeps the wait and the refresh off the caller's
                    // context, so a UI-thread caller is not used for the work.
                    await delayAsync(delay, tokenSource.Token).ConfigureAwait(false);
                }
                catch (System.OperationCanceledException)
                {
                    lock (gate)
                    {
                        if (disposed)
                        {
                            workerRunning = false;
                            return;
                        }
                    }

                    // Starts a new pass that claims the newest generation and waits a full delay
                    // again.
                    continue;
                }
                finally
                {
                    // Cleared only if it still points at this source, because Dispose may already
                    // have taken and nulled it.
                    lock (gate)
                        if (ReferenceEquals(pendingDelay, tokenSource))
                            pendingDelay = null;
                    // Dispose may still call Cancel on this source after this point, so it catches
                    // ObjectDisposedException.
                    tokenSource.Dispose();
                }

                lock (gate)
                {
                    if (disposed)
                    {
                        workerRunning = false;
                        return;
                    }

                    // A request that arrives between the end of the wait and this check finds
                    // pendingDelay already null. It has nothing to cancel, so this comparison is
                    // what sends the worker back to wait.
                    if (claimed != generation)
                        continue;
                }

                // Runs outside the lock, so RequestRefresh calls made during a long refresh never
                // block.
                await RunRefreshAsync(claimed).ConfigureAwait(false);

                lock (gate)
                {
                    if (disposed)
                    {
                        workerRunning = false;
                        return;
                    }

                    // Changes that arrived during the refresh get one more full debounce and
                    // refresh.
                    if (claimed != generation)
                        continue;

                    // Runs under the lock while workerRunning is still true. A RequestRefresh made
                    // from inside this callback re-enters the lock, starts no worker, and then
                    // loses its generation when workerRunning is cleared below.
                    beforeWorkerBecomesIdle?.Invoke();
                    workerRunning = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Every exception from refresh, including one thrown before it returns a task, goes to
        /// onRefreshFailure or is dropped. The loop itself never faults.
        /// </summary>
        private async System.Threading.Tasks.Task RunRefreshAsync(long claimed)
        {
            try
            {
                log?.Invoke($"display_signature_refresh_started generation={claimed}");
                await refresh().ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                onRefreshFailure?.Invoke(ex);
            }
        }

        /// <summary>
        /// Repeat calls do nothing. Dispose does not wait for a running refresh; the worker sees
        /// `disposed` at its next lock and exits.
        /// </summary>
        public void Dispose()
        {
            System.Threading.CancellationTokenSource? tokenSource;
            lock (gate)
            {
                if (disposed)
                    return;
                disposed = true;
                tokenSource = pendingDelay;
                pendingDelay = null;
            }

            try
            {
                //The worker's finally may already have disposed this source by the time Dispose gets
                //here, even though we just nulled its reference under the lock. Swallowed rather than
                //propagated because a disposed token source means its wait is already over.
                tokenSource?.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }
}
