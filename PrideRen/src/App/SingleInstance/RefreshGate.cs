/*
 * Lets a caller wait until a usable refresh newer than one it has already seen is reported.
 * Waiters pass the generation they captured, and ReportCompletion raises the accepted generation
 * only for usable, strictly newer results, releasing the stored waiter once that generation passes
 * the waiter's. Only one waiter is held at a time.
 */
using System.Threading;
using System.Threading.Tasks;
using PrideRen.App.ViewModels;

namespace App.SingleInstance;

internal sealed class RefreshGate
{
	private readonly object sync = new object();

	private long acceptedGeneration = long.MinValue;

	private TaskCompletionSource? waiter;

	private long waiterGeneration;

	/// <summary>
	/// With acceptedGeneration at 5, a captured generation of 4 returns at once, while captured 5
	/// waits until a usable generation 6 or later arrives. Cancellation ends only this caller's
	/// await, not the stored completion source.
	/// </summary>
	public Task WaitForGenerationAsync(long capturedGeneration, CancellationToken cancellationToken)
	{
		Task task;
		lock (sync)
		{
			if (acceptedGeneration > capturedGeneration)
			{
				return Task.CompletedTask;
			}
			waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			waiterGeneration = capturedGeneration;
			task = waiter.Task;
		}
		return task.WaitAsync(cancellationToken);
	}

	public void ReportCompletion(MonitorRefreshCompletion completion)
	{
		TaskCompletionSource? taskCompletionSource = null;
		lock (sync)
		{
			if (completion.Result != MonitorRefreshResult.Usable)
			{
				return;
			}
			if (completion.Generation <= acceptedGeneration)
			{
				return;
			}
			acceptedGeneration = completion.Generation;
			if (waiter != null && completion.Generation > waiterGeneration)
			{
				taskCompletionSource = waiter;
				waiter = null;
			}
		}
		// Completed outside the lock; continuations also run asynchronously because of the option
		// given when the source was created.
		taskCompletionSource?.TrySetResult();
	}
}
