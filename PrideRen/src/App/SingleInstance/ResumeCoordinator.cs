/*
 * Responds to system resume events by running a fixed sequence: an optional before callback, the
 * external power-on action, the resume preset chosen in the automation settings, and an optional
 * after callback. Each resume is chained onto the previous one through the tail task, so
 * overlapping resumes run one at a time in arrival order. Failures are logged and cancellations
 * swallowed rather than rethrown, so the tail task completes normally. Disposing stops queued runs
 * at their disposed checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Adapters;
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using StringTables;

namespace App.SingleInstance;

internal sealed class ResumeCoordinator : IDisposable
{
	private readonly AppSettings settings;

	private readonly IPowerModeNotifier powerEvents;

	private readonly Func<Task> applyExternalPowerOnAsync;

	private readonly Func<Preset, Task> applyResumePresetAsync;

	private readonly ILocalLog localLog;

	private readonly object gate = new object();

	private Task tail = Task.CompletedTask;

	private bool disposed;

	private readonly Func<Task>? beforeResumeAsync;

	private readonly Func<Task>? afterResumeAsync;

	/// <summary>
	/// Subscribes before calling Start, so the handler is registered by the time the notifier
	/// begins relaying events; the coordinator later disposes powerEvents itself in Dispose.
	/// </summary>
	public ResumeCoordinator(AppSettings settings, IPowerModeNotifier powerEvents, Func<Task> applyExternalPowerOnAsync, Func<Preset, Task> applyResumePresetAsync, ILocalLog localLog, Func<Task>? beforeResume = null, Func<Task>? afterResume = null)
	{
		this.settings = settings;
		this.powerEvents = powerEvents;
		this.applyExternalPowerOnAsync = applyExternalPowerOnAsync;
		this.applyResumePresetAsync = applyResumePresetAsync;
		this.localLog = localLog;
		beforeResumeAsync = beforeResume;
		afterResumeAsync = afterResume;
		powerEvents.SubscribePowerMode(OnPowerModeChanged);
		powerEvents.Start();
	}

	/// <summary>
	/// Power modes other than Resume are ignored. The lock makes reading and replacing tail atomic,
	/// so two resumes arriving together are both chained instead of one overwriting the other.
	/// </summary>
	private void OnPowerModeChanged(Microsoft.Win32.PowerModes mode)
	{
		if (!disposed && mode == Microsoft.Win32.PowerModes.Resume)
		{
			lock (gate)
			{
				tail = EnqueueAsync(tail);
			}
		}
	}

	private async Task EnqueueAsync(Task priorTail)
	{
		try
		{
			// The previous run's outcome is discarded; only its completion matters for ordering.
			await priorTail.ConfigureAwait(continueOnCapturedContext: false);
		}
		catch
		{
		}
		// Checked after the wait because the coordinator may have been disposed while this run was
		// queued.
		if (disposed)
		{
			return;
		}
		try
		{
			if (beforeResumeAsync != null)
			{
				await beforeResumeAsync().ConfigureAwait(continueOnCapturedContext: false);
			}
			await applyExternalPowerOnAsync().ConfigureAwait(continueOnCapturedContext: false);
			if (disposed)
			{
				return;
			}
			// Preset errors are caught here so they are logged with a different message from
			// before-callback or power-on failures.
			try
			{
				// No resume automation, or one without a preset id, means no preset is applied.
				Guid? presetId = AutomationSettings.FindAutomation<ResumeAutomationTrigger>(settings)?.PresetId;
				if (presetId.HasValue)
				{
					Guid toolGuid = presetId.GetValueOrDefault();
					Preset preset = settings.Presets.FirstOrDefault((Preset candidate) => candidate.Id == toolGuid);
					// A preset id that matches no preset in settings is logged as information and
					// skipped, not treated as an error.
					if (preset is null)
					{
						ILocalLog obj = localLog;
						string text = StringTable.LoadString3903();
						DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(67, 1);
						handler.AppendLiteral(StringTable.LoadString3894());
						handler.AppendFormatted(toolGuid);
						handler.AppendLiteral(StringTable.LoadString3904());
						obj.Information(text, handler.ToStringAndClear());
					}
					else
					{
						localLog.Information(StringTable.LoadString3903(), StringTable.LoadString3905() + preset.Name + StringTable.PresetLogSuffix());
						await applyResumePresetAsync(preset).ConfigureAwait(continueOnCapturedContext: false);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				localLog.Error(StringTable.LoadString3903(), StringTable.LoadString3906(), ex);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex2)
		{
			localLog.Error(StringTable.LoadString3903(), StringTable.LoadString3908(), ex2);
		}
		finally
		{
			// The after callback runs even when an earlier step failed or was cancelled, unless
			// disposal has happened; its own failures are logged with the stage name by
			// RunGuardedAsync.
			if (!disposed)
			{
				await RunGuardedAsync(afterResumeAsync, StringTable.LoadString3907()).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
	}

	private async Task RunGuardedAsync(Func<Task>? callback, string stage)
	{
		if (callback == null)
		{
			return;
		}
		try
		{
			await callback().ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			localLog.Error(StringTable.LoadString3903(), StringTable.LoadString3909() + stage + StringTable.LoadString3910(), ex);
		}
	}

	/// <summary>
	/// Returns the latest chained task, so awaiting it waits for all resume work queued so far.
	/// </summary>
	internal Task GetResumeTask()
	{
		lock (gate)
		{
			return tail;
		}
	}

	/// <summary>
	/// Only the first call has effect; a run already past its disposed checks still finishes.
	/// </summary>
	public void Dispose()
	{
		if (!disposed)
		{
			disposed = true;
			powerEvents.UnsubscribePowerMode(OnPowerModeChanged);
			powerEvents.Dispose();
		}
	}
}
