/*
 * Runs DDC/CI operations so that only one executes at a time per route, where a route is a key
 * plus a physical monitor index. A caller that finds the route free starts the operation on the
 * thread pool and awaits it with a timeout. Other callers wait on the route's completion signal
 * and then retry. If the owning caller times out or is cancelled while the work is still running,
 * the route is flagged and waiters are woken, and callers get DdcOperationBusyException until the
 * work ends. A continuation on the task then clears the route, signals waiters and logs the
 * duration.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Brightness.Backends;
using Messages;
using PrideRen.Core.Abstractions;

namespace PrideRen.Windows.Monitors;

/// <summary>
/// Serializes DDC/CI operations per physical monitor and applies a timeout to each operation.
/// </summary>
public sealed class DdcOperationCoordinator
{
    /// <summary>
    /// Holds one state per route name, compared ignoring case. Entries are created on first use and
    /// kept for the coordinator's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, RouteOperationState> _routes;
    private ILocalLog _log;

    public DdcOperationCoordinator(ILocalLog log)
    {
        _log = log;
        _routes = new ConcurrentDictionary<string, RouteOperationState>(StringComparer.OrdinalIgnoreCase);
    }

    public Task RunAsync(
        string routeKey,
        int physicalIndex,
        string operationName,
        Action operation,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Adapts the Action to the generic overload by returning a dummy true, so both overloads
        // share the same queuing and timeout rules.
        return RunAsync(routeKey, physicalIndex, operationName, () =>
        {
            operation();
            return true;
        }, timeout, cancellationToken);
    }

    public async Task<TResult> RunAsync<TResult>(
        string routeKey,
        int physicalIndex,
        string operationName,
        Func<TResult> operation,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Zero and negative timeouts are rejected, including Timeout.InfiniteTimeSpan, which is
        // minus one millisecond.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        // Key A with indexes 0 and 1 gives two different route names, so those two monitors queue
        // separately.
        string routeName = $"{routeKey}{StringTable.GetString273()}{physicalIndex}";
        RouteOperationState route = _routes.GetOrAdd(routeName, static _ => new RouteOperationState());

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Task<TResult>? task = null;
            Task? waiter = null;
            lock (route.LockObject)
            {
                if (route.GetTask() is null)
                {
                    route.SetStartTimestamp(Stopwatch.GetTimestamp());
                    // The operation gets CancellationToken.None, so a timeout or caller
                    // cancellation only stops the waiting. The work itself runs to its end and
                    // keeps the route occupied until then.
                    task = Task.Run(operation, CancellationToken.None);
                    route.SetTask(task);
                    route.SetRouteKey(operationName);
                    _log.Information(StringTable.GetString76(), $"{routeName}{StringTable.GetString77()}{operationName}{StringTable.GetString342()}");
                    // Complete runs whether the task succeeds, faults or is cancelled. If the task
                    // has already finished, the continuation may run inline here; this works
                    // because the lock is re-entrant.
                    _ = task.ContinueWith(
                        completedTask => Complete(routeName, route, completedTask),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
                else
                {
                    // Once the running operation has outlived its owner's wait, the route rejects
                    // callers at once instead of queuing them behind a possibly stuck device call.
                    if (route.IsTimedOut())
                    {
                        TimeSpan age = Stopwatch.GetElapsedTime(route.GetStartTimestamp());
                        _log.Information(StringTable.GetString76(), $"{routeName}{StringTable.GetString77()}{operationName}{StringTable.GetString343()}{age.TotalMilliseconds.ToString(StringTable.GetString79())}{StringTable.GetString344()}{StringTable.GetString345()}{route.GetRouteKey()}{StringTable.GetString6()}");
                        throw new DdcOperationBusyException(routeName, route.GetRouteKey() ?? StringTable.GetString75());
                    }

                    waiter = route.Completion.Task;
                }
            }

            if (task is null)
            {
                // Cancelling here only abandons this wait. When the signal fires, the loop checks
                // the route again.
                await waiter!.WaitAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                return await task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException exception)
            {
                // A TimeoutException thrown by the operation itself also lands here. In that case
                // the task is already complete, so nothing is flagged or logged, and the exception
                // is simply rethrown.
                if (QueueCancellation(route, task))
                {
                    _log.Error(StringTable.GetString76(), $"{routeName}{StringTable.GetString77()}{operationName}{StringTable.GetString346()}{timeout.TotalMilliseconds.ToString(StringTable.GetString79())}{StringTable.GetString347()}", exception);
                }

                throw;
            }
            catch (OperationCanceledException) when (!task.IsCompleted)
            {
                // The filter skips an operation that itself ended cancelled, so only the caller's
                // token abandoning a live task flags the route.
                if (QueueCancellation(route, task))
                {
                    _log.Information(StringTable.GetString76(), $"{routeName}{StringTable.GetString77()}{operationName}{StringTable.GetString348()}");
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Clears the route only if it still holds this task, then wakes waiters. It logs the elapsed
    /// time with one of two suffixes, chosen by whether the operation had been abandoned.
    /// </summary>
    private void Complete(string routeName, RouteOperationState route, Task task)
    {
        string operationName;
        long startedAt;
        bool cancellationQueued;

        lock (route.LockObject)
        {
            if (!ReferenceEquals(route.GetTask(), task))
            {
                return;
            }

            operationName = route.GetRouteKey() ?? StringTable.GetString75();
            startedAt = route.GetStartTimestamp();
            cancellationQueued = route.IsTimedOut();
            route.SetTask(null);
            route.SetRouteKey(null);
            route.SetStartTimestamp(0);
            route.SetTimedOut(false);
            SignalWaiters(route);
        }

        // For an abandoned operation, the elapsed time covers its whole run, including the time
        // after the owner's timeout.
        TimeSpan elapsed = Stopwatch.GetElapsedTime(startedAt);
        string message;
        if (!cancellationQueued)
        {
            message = $"{routeName}{StringTable.GetString77()}{operationName}{StringTable.GetString78()}{elapsed.TotalMilliseconds.ToString(StringTable.GetString79())}{StringTable.GetString80()}";
        }
        else
        {
            message = $"{routeName}{StringTable.GetString77()}{operationName}{StringTable.GetString78()}{elapsed.TotalMilliseconds.ToString(StringTable.GetString79())}{StringTable.GetString81()}";
        }

        _log.Information(StringTable.GetString76(), message);
    }

    private static bool QueueCancellation(RouteOperationState route, Task task)
    {
        lock (route.LockObject)
        {
            // Nothing is flagged if the route has moved on to another task or this task has
            // already finished. The caller's catch then logs nothing.
            if (!ReferenceEquals(route.GetTask(), task) || task.IsCompleted)
            {
                return false;
            }

            route.SetTimedOut(true);
            SignalWaiters(route);
            return true;
        }
    }

    private static void SignalWaiters(RouteOperationState route)
    {
        // The fresh source is installed before the old one completes, so woken waiters that loop
        // back wait on the new signal. Asynchronous continuations keep them from resuming inside
        // the caller's lock.
        TaskCompletionSource signal = route.Completion;
        route.Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult();
    }

    /// <summary>
    /// Per-route state that is read and written only under LockObject. The route key field holds
    /// the operation name passed to RunAsync.
    /// </summary>
    private sealed class RouteOperationState
    {
        private readonly object _lockObject = new();
        private Task? _task;
        private string? _routeKey;
        private long _startTimestamp;
        private bool _timedOut;
        private TaskCompletionSource _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public object LockObject => _lockObject;

        public TaskCompletionSource Completion
        {
            get => _completion;
            set => _completion = value;
        }

        public Task? GetTask() => _task;

        public void SetTask(Task? task) => _task = task;

        public string? GetRouteKey() => _routeKey;

        public void SetRouteKey(string? routeKey) => _routeKey = routeKey;

        public long GetStartTimestamp() => _startTimestamp;

        public void SetStartTimestamp(long startTimestamp) => _startTimestamp = startTimestamp;

        public bool IsTimedOut() => _timedOut;

        public void SetTimedOut(bool timedOut) => _timedOut = timedOut;
    }
}
