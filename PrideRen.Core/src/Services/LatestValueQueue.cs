/*
 * Coalesces queued values so that at most one asynchronous apply runs at a time, and only the
 * newest value waiting behind it is applied. The Enqueue that finds no loop running starts
 * DrainAsync, which takes the pending value under _gate, awaits the delegate and repeats until
 * nothing is pending. WhenIdle gives a task for the current run. BecameIdle fires once per run and
 * is held back while a BeginSequence/EndSequence pair is open.
 */
using System;
using System.Threading.Tasks;

namespace PrideRen.Core.Services;

public sealed class LatestValueQueue<T> : IDisposable
{
    private readonly Func<T, Task> _applyAsync;
    /// <summary>
    /// _gate guards every mutable field. _coordinationGate is always taken before _gate, so
    /// Enqueue, Dispose and the idle raise serialize with one another.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _coordinationGate = new();
    internal Action? ContinuationStateRestoredForTests { get; set; }

    private bool _disposed;
    private bool _continuationActive;
    private bool _hasPendingItem;
    private T? _pendingItem;
    private int _sequenceDepth;
    private bool _idleNotificationPending;
    /// <summary>
    /// Bumped when a run starts and on Dispose, so an idle callback captured for an older
    /// generation is dropped. _notifiedIdleGeneration keeps BecameIdle to once per generation.
    /// </summary>
    private long _idleGeneration;
    private long _notifiedIdleGeneration;
    private TaskCompletionSource _idleSource =
        CreateCompletedIdleSource();

    public LatestValueQueue(Func<T, Task> applyAsync)
        => _applyAsync = applyAsync;

    public event Action<Exception>? Failed;
    public event Action? BecameIdle;

    public Task WhenIdle
    {
        get
        {
            lock (_gate)
            {
                return _idleSource.Task;
            }
        }
    }

    /// <summary>
    /// Calls nest by depth, and while depth is above zero an idle run only marks the notification
    /// pending. Ignored after Dispose.
    /// </summary>
    public void BeginSequence()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                _sequenceDepth++;
            }
        }
    }

    public void EndSequence()
    {
        Action? idleCallback = null;
        long observedGeneration = 0;

        lock (_gate)
        {
            if (_disposed || _sequenceDepth == 0)
            {
                return;
            }

            _sequenceDepth--;
            // Raises the deferred notification only when the last sequence closes and no run is
            // active or queued. Unmatched calls already returned above, so depth never goes
            // negative.
            if (_sequenceDepth == 0 &&
                _idleNotificationPending &&
                !_continuationActive &&
                !_hasPendingItem)
            {
                _idleNotificationPending = false;
                idleCallback = BecameIdle;
                observedGeneration = _idleGeneration;
            }
        }

        RaiseBecameIdleIfStillCurrent(
            idleCallback,
            observedGeneration);
    }

    public void Enqueue(T value)
    {
        bool startContinuation = false;
        lock (_coordinationGate)
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // Overwrites any value the loop has not yet taken. An active loop picks this one
                // up on its next pass.
                _pendingItem = value;
                _hasPendingItem = true;
                if (_continuationActive)
                {
                    return;
                }

                _continuationActive = true;
                _idleGeneration++;
                // A fresh uncompleted task for the new run. Asynchronous continuations keep
                // awaiters from running inline while _gate is held at completion.
                _idleSource = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                startContinuation = true;
            }
        }

        if (startContinuation)
        {
            // Started outside the locks and not awaited. It runs synchronously up to the
            // delegate's first incomplete await.
            _ = DrainAsync();
        }
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            T? item = default;
            bool hasItem = false;
            Action? idleCallback = null;
            long observedGeneration = 0;

            lock (_gate)
            {
                // After Dispose the loop clears its state and completes WhenIdle, and no
                // BecameIdle is raised.
                if (_disposed)
                {
                    _continuationActive = false;
                    _hasPendingItem = false;
                    _sequenceDepth = 0;
                    _idleNotificationPending = false;
                    _idleSource.TrySetResult();
                    break;
                }

                if (!_hasPendingItem)
                {
                    _idleSource.TrySetResult();
                    // WhenIdle completes even inside a sequence; only the event is deferred to
                    // EndSequence.
                    if (_sequenceDepth > 0)
                    {
                        _idleNotificationPending = true;
                    }
                    else
                    {
                        _idleNotificationPending = false;
                        idleCallback = BecameIdle;
                        observedGeneration = _idleGeneration;
                    }
                    _continuationActive = false;
                }
                else
                {
                    item = _pendingItem;
                    _hasPendingItem = false;
                    hasItem = true;
                }
            }

            if (!hasItem)
            {
                RaiseBecameIdleIfStillCurrent(
                    idleCallback,
                    observedGeneration);
                break;
            }

            // A throwing apply is reported through Failed, and the loop continues with the next
            // pending value.
            try
            {
                await _applyAsync(item!).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Failed?.Invoke(ex);
            }
        }
    }

    public void Dispose()
    {
        lock (_coordinationGate)
        {
            lock (_gate)
            {
                _disposed = true;
                _idleGeneration++;
                _hasPendingItem = false;
                _sequenceDepth = 0;
                _idleNotificationPending = false;
                // With a loop running, its next pass sees _disposed and completes WhenIdle once
                // the current apply returns.
                if (!_continuationActive)
                {
                    _idleSource.TrySetResult();
                }
            }
        }
    }

    private void RaiseBecameIdleIfStillCurrent(
        Action? idleCallback,
        long observedGeneration)
    {
        if (idleCallback is null)
        {
            return;
        }

        lock (_coordinationGate)
        {
            lock (_gate)
            {
                // Rechecks under both locks. A newer Enqueue, an open sequence, Dispose or an
                // earlier raise for this generation cancels the event.
                if (_disposed ||
                    _continuationActive ||
                    _hasPendingItem ||
                    _sequenceDepth != 0 ||
                    _idleGeneration != observedGeneration ||
                    _notifiedIdleGeneration == observedGeneration)
                {
                    return;
                }

                _notifiedIdleGeneration = observedGeneration;
            }

            ContinuationStateRestoredForTests?.Invoke();
            // Runs while _coordinationGate is held, so an Enqueue or Dispose from another thread
            // waits until the handler returns.
            idleCallback();
        }
    }

    private static TaskCompletionSource CreateCompletedIdleSource()
    {
        TaskCompletionSource source = new(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}
