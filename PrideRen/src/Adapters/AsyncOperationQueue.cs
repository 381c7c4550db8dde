/*
 * Runs asynchronous operations one at a time, in the order they were enqueued, on a single drain
 * loop started by whichever call finds the queue idle. Queued calls each get their own run.
 * Coalesced calls that arrive before the pending coalesced run starts are merged, so only the
 * newest delegate runs and every merged caller gets its outcome. List and flag changes happen
 * under one lock, and the operations themselves run outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Adapters;

internal sealed class AsyncOperationQueue
{
    private readonly object gate = new();
    private readonly LinkedList<IQueuedOperation> pendingItems = [];
    /// <summary>
    /// Tail coalesced entry that has not started yet; cleared when the loop dequeues it, so later
    /// calls never join an operation that is already running.
    /// </summary>
    private LinkedListNode<IQueuedOperation>? coalescableItem;
    /// <summary>
    /// True while a drain loop exists; set under the lock by the call that starts it and cleared
    /// only when the list is empty, so at most one loop runs.
    /// </summary>
    private bool isProcessing;

    public Task<T> RunCoalesced<T>(Func<Task<T>> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // Continuations run asynchronously so a caller awaiting this task does not resume inline
        // on the drain loop and delay the next operation.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shouldStartProcessing = false;

        lock (this.gate)
        {
            List<TaskCompletionSource<T>> waiters;

            // The type test also matches T, so a pending coalesced entry with another result type
            // stays queued. Example: while X runs, coalesced A then B arrive; A's node is removed
            // and B's is appended with waiters [a, b], so only B runs and both get B's result.
            if (this.coalescableItem?.Value is CoalescedOperation<T> coalescable)
            {
                waiters = coalescable.GetWaiters();
                this.pendingItems.Remove(this.coalescableItem);
            }
            else
            {
                waiters = [];
            }

            waiters.Add(completion);
            // Re-adding at the tail moves the merged entry behind any queued operations added
            // since the earlier coalesced call.
            this.coalescableItem = this.pendingItems.AddLast(new CoalescedOperation<T>(operation, waiters));

            if (!this.isProcessing)
            {
                this.isProcessing = true;
                shouldStartProcessing = true;
            }
        }

        if (shouldStartProcessing)
        {
            _ = this.ProcessAsync();
        }

        return completion.Task;
    }

    public Task<T> RunQueued<T>(Func<Task<T>> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shouldStartProcessing = false;

        lock (this.gate)
        {
            // Leaves coalescableItem as it is, so a later coalesced call can still merge with an
            // earlier pending coalesced entry.
            this.pendingItems.AddLast(new QueuedOperation<T>(operation, completion));

            if (!this.isProcessing)
            {
                this.isProcessing = true;
                shouldStartProcessing = true;
            }
        }

        if (shouldStartProcessing)
        {
            _ = this.ProcessAsync();
        }

        return completion.Task;
    }

    private async Task ProcessAsync()
    {
        while (true)
        {
            IQueuedOperation item;

            lock (this.gate)
            {
                var node = this.pendingItems.First;

                if (node is null)
                {
                    // Cleared in the same lock as the emptiness check, so a concurrent enqueue
                    // either has its item picked up here or sees the flag false and starts a new
                    // loop.
                    this.isProcessing = false;
                    return;
                }

                this.pendingItems.RemoveFirst();

                if (ReferenceEquals(node, this.coalescableItem))
                {
                    this.coalescableItem = null;
                }

                item = node.Value;
            }

            // ExecuteAsync catches every exception, so a failing operation only faults its own
            // waiters' tasks and the loop goes on to the next item.
            await item.ExecuteAsync();
        }
    }

    private interface IQueuedOperation
    {
        Task ExecuteAsync();
    }

    private sealed class CoalescedOperation<T> : IQueuedOperation
    {
        private readonly Func<Task<T>> operation;
        private readonly List<TaskCompletionSource<T>> waiters;

        public CoalescedOperation(Func<Task<T>> operation, List<TaskCompletionSource<T>> waiters)
        {
            this.operation = operation;
            this.waiters = waiters;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Design",
            "CA1031",
            Justification = "The queue must forward operation failures to waiting callers without stopping future queue processing.")]
        public async Task ExecuteAsync()
        {
            try
            {
                // One run of the newest delegate; its result, cancellation or exception is passed
                // on to every merged waiter.
                var result = await this.operation().ConfigureAwait(false);

                foreach (var waiter in this.waiters)
                {
                    waiter.TrySetResult(result);
                }
            }
            catch (OperationCanceledException exception)
            {
                foreach (var waiter in this.waiters)
                {
                    waiter.TrySetCanceled(exception.CancellationToken);
                }
            }
            catch (Exception exception)
            {
                foreach (var waiter in this.waiters)
                {
                    waiter.TrySetException(exception);
                }
            }
        }

        public List<TaskCompletionSource<T>> GetWaiters() => this.waiters;
    }

    private sealed class QueuedOperation<T> : IQueuedOperation
    {
        private readonly Func<Task<T>> operation;
        private readonly TaskCompletionSource<T> completion;

        public QueuedOperation(Func<Task<T>> operation, TaskCompletionSource<T> completion)
        {
            this.operation = operation;
            this.completion = completion;
        }

        public async Task ExecuteAsync()
        {
            try
            {
                var result = await this.operation().ConfigureAwait(false);
                this.completion.TrySetResult(result);
            }
            catch (OperationCanceledException exception)
            {
                this.completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                this.completion.TrySetException(exception);
            }
        }
    }
}
