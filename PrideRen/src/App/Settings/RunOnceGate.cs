/*
 * Starts an async action at most once under a lock; a Cancel or Seal that comes first skips it,
 * and Seal returns the started task so it can be awaited.
 */
namespace App.Settings;

internal sealed class RunOnceGate
{
	private readonly object _sync = new();

	private bool _cancelled;

	private bool _sealed;

	private bool _started;

	private Task? _task;

	public void Cancel()
	{
		lock (_sync)
		{
			_cancelled = true;
		}
	}

	public Task RunOnce(Func<Task> action)
	{
		ArgumentNullException.ThrowIfNull(action);
		lock (_sync)
		{
			if (_sealed || _cancelled || _started)
			{
				return Task.CompletedTask;
			}
			_started = true;
			try
			{
				_task = action();
			}
			catch (Exception exception)
			{
				// A synchronous throw becomes a faulted task, which Seal also returns.
				_task = Task.FromException(exception);
			}
			return _task;
		}
	}

	public Task Seal()
	{
		lock (_sync)
		{
			_sealed = true;
			return _task ?? Task.CompletedTask;
		}
	}
}
