/*
 * Runs asynchronous work items one at a time, in enqueue order, on a single dispatcher loop that
 * starts when needed and ends when the queue is empty. Each Enqueue caller gets a task that
 * completes with the outcome of its item. The WorkToken overload merges requests: it replaces the
 * most recent coalescing item that has not started yet, when that item has the same result type,
 * and every merged caller receives the newest action's result. Tokens let a running action check
 * whether a newer coalescing request has arrived since it was queued.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App.Desktop
{
    internal sealed class SerialTaskQueue
    {
        private readonly object sync = new();
        private readonly LinkedList<IQueueItem> queue = new();
        /// <summary>
        /// Node of the most recently queued coalescing item while it is still waiting; it is
        /// cleared once the dispatcher dequeues that item, so work that is already running never
        /// has requests merged into it.
        /// </summary>
        private LinkedListNode<IQueueItem>? latestAction;
        /// <summary>
        /// Set when a dispatcher loop is requested and cleared when Run finds the queue empty; it
        /// is only touched under sync, so at most one loop runs at a time.
        /// </summary>
        private bool isDispatcherRunning;
        /// <summary>
        /// Incremented on every coalescing enqueue; a WorkToken compares its ticket against this
        /// value.
        /// </summary>
        private long latestActionVersion;

        public Task<T> Enqueue<T>(Func<WorkToken, Task<T>> action)
        {
            ArgumentNullException.ThrowIfNull(action);

            // RunContinuationsAsynchronously stops caller continuations from running inline inside
            // TrySetResult on the dispatcher's thread.
            var completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var startDispatcher = false;

            lock (sync)
            {
                var token = new WorkToken(this, ++latestActionVersion);
                List<TaskCompletionSource<T>> completions;

                // If the previous coalescing item is still queued and has the same T, its waiter
                // list is carried over and its node removed, so only the newest action runs.
                // Example: with the dispatcher busy, calls A, B and C leave one node holding C's
                // action, ticket 3 and three waiters, all completed with C's result. If T differs,
                // the old item stays and runs on its own.
                if (latestAction?.Value is CoalescedWork<T> previousOperation)
                {
                    completions = previousOperation.Waiters;
                    queue.Remove(latestAction);
                }
                else
                {
                    completions = new List<TaskCompletionSource<T>>();
                }

                completions.Add(completionSource);
                latestAction = queue.AddLast(new CoalescedWork<T>(token, action, completions));

                if (!isDispatcherRunning)
                {
                    isDispatcherRunning = true;
                    startDispatcher = true;
                }
            }

            // Run is started outside the lock and runs synchronously up to its first incomplete
            // await, so on an idle queue this item is usually dequeued before Enqueue returns.
            // Example: once A is dequeued, a later call B gets its own node and moves the version
            // to 2, so A's token is no longer current.
            if (startDispatcher)
            {
                _ = Run();
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Each call of this overload becomes its own item: it is never merged and does not advance
        /// the version counter.
        /// </summary>
        public Task<T> Enqueue<T>(Func<Task<T>> action)
        {
            ArgumentNullException.ThrowIfNull(action);

            var completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var startDispatcher = false;

            lock (sync)
            {
                queue.AddLast(new SingleWork<T>(action, completionSource));

                if (!isDispatcherRunning)
                {
                    isDispatcherRunning = true;
                    startDispatcher = true;
                }
            }

            if (startDispatcher)
            {
                _ = Run();
            }

            return completionSource.Task;
        }

        private async Task Run()
        {
            while (true)
            {
                IQueueItem nextItem;

                lock (sync)
                {
                    // The empty check and the clearing of the flag happen under the same lock
                    // Enqueue uses, so an item added right after this check is either picked up
                    // here or starts a new loop.
                    var node = queue.First;
                    if (node is null)
                    {
                        isDispatcherRunning = false;
                        return;
                    }

                    queue.RemoveFirst();
                    // Once an item is dequeued, later coalescing requests can no longer merge into
                    // it.
                    if (ReferenceEquals(node, latestAction))
                    {
                        latestAction = null;
                    }

                    nextItem = node.Value;
                }

                // Items send their exceptions to their completion sources, so the loop keeps
                // running after an action fails.
                await nextItem.RunAsync();
            }
        }

        private interface IQueueItem
        {
            Task RunAsync();
        }

        /// <summary>
        /// Passed to a coalescing action; its ticket is the version number assigned when the
        /// request was enqueued.
        /// </summary>
        internal sealed class WorkToken
        {
            private readonly SerialTaskQueue owner;

            public WorkToken(SerialTaskQueue owner, long ticket)
            {
                this.owner = owner;
                Ticket = ticket;
            }

            public long Ticket { get; }

            /// <summary>
            /// True as long as no coalescing enqueue has happened since this token was issued.
            /// </summary>
            public bool IsCurrent
            {
                get
                {
                    lock (owner.sync)
                    {
                        return owner.latestActionVersion == Ticket;
                    }
                }
            }

            /// <summary>
            /// Runs action while holding the queue's lock, so no newer coalescing request can
            /// change the version between the check and the action; if the token has been
            /// superseded, it returns false without running the action.
            /// </summary>
            public bool RunIfCurrent(Action action)
            {
                ArgumentNullException.ThrowIfNull(action);

                lock (owner.sync)
                {
                    if (owner.latestActionVersion != Ticket)
                    {
                        return false;
                    }

                    action();
                    return true;
                }
            }
        }

        private sealed class SingleWork<TResult> : IQueueItem
        {
            private readonly Func<Task<TResult>> action;
            private readonly TaskCompletionSource<TResult> completionSource;

            public SingleWork(
                Func<Task<TResult>> action,
                TaskCompletionSource<TResult> completionSource)
            {
                this.action = action;
                this.completionSource = completionSource;
            }

            public async Task RunAsync()
            {
                try
                {
                    var result = await action().ConfigureAwait(false);
                    completionSource.TrySetResult(result);
                }
                catch (OperationCanceledException exception)
                {
                    // A cancellation produces a canceled task carrying the exception's token, not
                    // a faulted task.
                    completionSource.TrySetCanceled(exception.CancellationToken);
                }
                catch (Exception exception)
                {
                    completionSource.TrySetException(exception);
                }
            }
        }

        private sealed class CoalescedWork<TResult> : IQueueItem
        {
            private readonly WorkToken token;
            private readonly Func<WorkToken, Task<TResult>> action;
            private readonly List<TaskCompletionSource<TResult>> completions;

            public CoalescedWork(
                WorkToken token,
                Func<WorkToken, Task<TResult>> action,
                List<TaskCompletionSource<TResult>> completions)
            {
                this.token = token;
                this.action = action;
                this.completions = completions;
            }

            public List<TaskCompletionSource<TResult>> Waiters => completions;

            public async Task RunAsync()
            {
                try
                {
                    var result = await action(token).ConfigureAwait(false);
                    // Every merged caller receives the same result, exception or cancellation from
                    // the single run of the newest action.
                    foreach (var completion in completions)
                    {
                        completion.TrySetResult(result);
                    }
                }
                catch (OperationCanceledException exception)
                {
                    foreach (var completion in completions)
                    {
                        completion.TrySetCanceled(exception.CancellationToken);
                    }
                }
                catch (Exception exception)
                {
                    foreach (var completion in completions)
                    {
                        completion.TrySetException(exception);
                    }
                }
            }
        }
    }
}
