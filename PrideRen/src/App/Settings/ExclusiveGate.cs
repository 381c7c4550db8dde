/*
 * Keeps an exclusive mode apart from assignment work. Read(Func<Task>) refuses to start work while
 * the mode is active and otherwise counts the work in flight. RunExclusive turns the mode on and
 * returns a task that completes when the work in flight drains to zero.
 */
using System;
using System.Threading.Tasks;

namespace App.Settings;

internal sealed class ExclusiveGate
{
    private readonly object _gate = new();
    private bool _active;
    private int _assignmentCount;
    private TaskCompletionSource? _assignmentsFinished;

    /// <summary>
    /// The callback runs inside the lock, so it sees a flag that cannot change while it runs.
    /// </summary>
    public T Read<T>(Func<bool, T> read)
    {
        lock (_gate)
            return read(_active);
    }

    public Task RunExclusive(Action activate)
    {
        lock (_gate)
        {
            _active = true;
            // Because activate runs under the lock, no assignment can start between setting the
            // flag and the callback.
            activate();
            // With two assignments in flight, the task completes when the second one finishes.
            // Repeated calls share one completion source because of ??=.
            return _assignmentCount == 0
                ? Task.CompletedTask
                : (_assignmentsFinished ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
    }

    public async Task RunExclusiveAsync(Action activate, Func<Task> assignmentWork)
    {
        bool wasActive;
        Task drained;
        lock (_gate)
        {
            wasActive = _active;
            // RunExclusive takes the same lock again, so no assignment starts in between.
            drained = RunExclusive(activate);
        }

        try
        {
            await drained.ConfigureAwait(false);
            await assignmentWork().ConfigureAwait(false);
        }
        finally
        {
            // The flag is restored even when assignmentWork throws.
            lock (_gate)
                _active = wasActive;
        }
    }

    public async Task<bool> Read(Func<Task> work)
    {
        lock (_gate)
        {
            // Returns false without running the work, so callers can tell a refused run from a
            // completed one.
            if (_active)
                return false;
            _assignmentCount++;
        }

        try
        {
            await work().ConfigureAwait(false);
            return true;
        }
        finally
        {
            TaskCompletionSource? finished = null;
            lock (_gate)
            {
                _assignmentCount--;
                // Only the last assignment to finish completes the waiter, and it does so outside
                // the lock.
                if (_assignmentCount == 0)
                {
                    finished = _assignmentsFinished;
                    _assignmentsFinished = null;
                }
            }

            finished?.TrySetResult();
        }
    }
}
