using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using PrideRen.App.ViewModels;
using StringTables;

namespace Adapters;

/// <summary>
/// Coordinates MoniTweak's application layer with preset and foreground signals.
/// </summary>
/// <remarks>
/// <para>
/// The foreground event source runs only while preset automation is configured. Without it,
/// the runtime is parked and no foreground events are observed. Owned suspensions stop the
/// event source until they are resumed.
/// </para>
/// </remarks>
internal sealed class ApplicationLayerCoordinator : IDisposable
{
    private readonly MainViewModel _mainViewModel;
    private readonly ApplicationLayerConfigurationProvider _configuration;
    private readonly ApplicationLayerController _controller;
    private readonly ApplicationLayerRuntime _runtime;
    private readonly IForegroundEventSource _events;
    private readonly Dispatcher _dispatcher;
    private readonly ILocalLog _log;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly object _startupTaskGate = new();
    private Task _startupTask = Task.CompletedTask;

    private bool _eventsStarted;
    private bool _activated;
    private bool _suspendedByOwner;
    private bool _runtimeParked;
    private bool _detached;
    private bool _disposeRequested;

    /// <summary>
    /// Invoked during an evaluation with preset automation, while the lifecycle gate is held,
    /// before the event source is started.
    /// </summary>
    internal Func<Task>? EvaluationHook { get; set; }

    /// <summary>
    /// Creates the application-layer coordinator.
    /// </summary>
    public ApplicationLayerCoordinator(
        MainViewModel mainViewModel,
        ApplicationLayerConfigurationProvider configuration,
        ApplicationLayerController controller,
        ApplicationLayerRuntime runtime,
        IForegroundEventSource events,
        Dispatcher dispatcher,
        ILocalLog log)
    {
        _mainViewModel = mainViewModel;
        _configuration = configuration;
        _controller = controller;
        _runtime = runtime;
        _events = events;
        _dispatcher = dispatcher;
        _log = log;
    }

    /// <summary>
    /// Starts event subscriptions and queues the first evaluation.
    /// </summary>
    public void Activate()
    {
        RunOnDispatcher(ActivateCore);
    }

    /// <summary>
    /// Queues a new evaluation of the current configuration.
    /// </summary>
    public void Reevaluate()
    {
        RunOnDispatcher(ReevaluateCore);
    }

    /// <summary>
    /// Returns the most recently queued evaluation.
    /// </summary>
    internal Task GetPendingWork()
    {
        lock (_startupTaskGate)
        {
            return _startupTask;
        }
    }

    /// <summary>
    /// Suspends the application runtime for normal operation.
    /// </summary>
    public Task SuspendAsync()
    {
        return SuspendOwnedRuntimeAsync(ApplicationLayerSuspendMode.Restore, StringTable.Bf(), detach: false, rethrowOnError: false);
    }

    /// <summary>
    /// Suspends the application runtime for recovery and abandons the active layer.
    /// </summary>
    public Task SuspendAndAbandonAsync()
    {
        return SuspendOwnedRuntimeAsync(ApplicationLayerSuspendMode.Abandon, StringTable.BG(), detach: false, rethrowOnError: true);
    }

    /// <summary>
    /// Resumes the application runtime after an owned suspension.
    /// </summary>
    public Task ResumeAsync()
    {
        return ResumeOwnedRuntimeAsync(StringTable.Bg());
    }

    /// <summary>
    /// Resumes the application runtime after a suspension with abandonment.
    /// </summary>
    public Task ResumeWithReasonAsync()
    {
        return ResumeOwnedRuntimeAsync(StringTable.BG());
    }

    /// <summary>
    /// Suspends the application runtime for good and abandons the active layer.
    /// </summary>
    public Task AbandonAsync()
    {
        return SuspendOwnedRuntimeAsync(ApplicationLayerSuspendMode.Abandon, StringTable.BH(), detach: true, rethrowOnError: false);
    }

    /// <summary>
    /// Chains a new evaluation behind the pending one.
    /// </summary>
    private void QueueEvaluation()
    {
        lock (_startupTaskGate)
        {
            _startupTask = EvaluateAfterAsync(_startupTask);
        }
    }

    /// <summary>
    /// Evaluates the configuration under the lifecycle gate once the previous evaluation is done.
    /// </summary>
    private async Task EvaluateAfterAsync(Task previous)
    {
        // Each evaluation waits for the one queued before it, so evaluations run strictly in queue
        // order. A fault in the previous evaluation is swallowed here so that it never blocks the
        // chain; the failure was already logged by that evaluation.
        try
        {
            await previous.ConfigureAwait(false);
        }
        catch
        {
        }

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A detach or dispose can arrive while this evaluation is still waiting on the gate.
            // Re-checking after the wait stops a queued evaluation from restarting events or
            // resuming the runtime once the layer has been abandoned or disposed.
            if (_disposeRequested || _detached)
            {
                return;
            }

            var hasPresetAutomation = _configuration.HasPresetAutomation();
            // An owned suspension overrides preset automation. The event source stays stopped, and
            // the runtime is left as the suspension put it until ResumeAsync clears the flag.
            if (_suspendedByOwner)
            {
                RunOnDispatcher(StopEvents);
                return;
            }

            if (hasPresetAutomation)
            {
                var hook = EvaluationHook;
                if (hook != null)
                {
                    // The hook runs before StartEvents, so no foreground events are observed until
                    // it completes. Because the gate is held, a slow hook also delays any suspend
                    // or resume.
                    await hook().ConfigureAwait(false);
                }

                RunOnDispatcher(StartEvents);
                // A parked runtime must be resumed rather than asked to evaluate. The flag is
                // cleared before Resume, so a throwing Resume still leaves the runtime treated as
                // unparked.
                if (_runtimeParked)
                {
                    _runtimeParked = false;
                    _runtime.Resume(true);
                }
                else
                {
                    _runtime.RequestEvaluation();
                }
            }
            else
            {
                RunOnDispatcher(StopEvents);
                // The runtime is only suspended once per parked period. _runtimeParked is set
                // after the await succeeds, so a failed suspend is retried on the next evaluation.
                if (!_runtimeParked)
                {
                    await _runtime.SuspendAsync(ApplicationLayerSuspendMode.Restore).ConfigureAwait(false);
                    _runtimeParked = true;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(StringTable.aGo(), StringTable.LoadString3855(), ex);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stops the event source and suspends the application runtime for an owned operation.
    /// </summary>
    private async Task SuspendOwnedRuntimeAsync(ApplicationLayerSuspendMode mode, string reason, bool detach = false, bool rethrowOnError = false)
    {
        // The flags are set and events stopped before waiting for the gate. This lets an
        // evaluation already queued behind the gate see _suspendedByOwner or _detached and bail
        // out instead of restarting events. _detached is OR-ed so it is never cleared once set.
        RunOnDispatcher(() =>
        {
            _suspendedByOwner = true;
            _detached = _detached | detach;
            StopEvents();
        });

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                // Events are stopped again under the gate because an evaluation holding the gate
                // may have started them after the first stop.
                RunOnDispatcher(StopEvents);
                await _runtime.SuspendAsync(mode).ConfigureAwait(false);

                if (mode == ApplicationLayerSuspendMode.Abandon && _controller.ActiveLayerId.HasValue)
                {
                    await _controller.AbandonAsync(CancellationToken.None).ConfigureAwait(false);
                    // Abandon is checked by re-reading ActiveLayerId. A layer that is still active
                    // counts as a failure and goes to the error path, which rethrows only for
                    // SuspendAndAbandonAsync.
                    if (_controller.ActiveLayerId.HasValue)
                    {
                        throw new InvalidOperationException(StringTable.LoadString3858());
                    }
                }

                _log.Information(
                    StringTable.aGo(),
                    mode == ApplicationLayerSuspendMode.Restore
                        ? StringTable.LoadString3860() + reason + StringTable.y()
                        : StringTable.LoadString3859() + reason + StringTable.y());
            }
            catch (Exception ex)
            {
                _log.Error(StringTable.aGo(), StringTable.LoadString3861() + reason + StringTable.y(), ex);
                if (rethrowOnError)
                {
                    throw;
                }
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Ends an owned suspension and resumes or parks the application runtime.
    /// </summary>
    private async Task ResumeOwnedRuntimeAsync(string reason)
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposeRequested || _detached)
            {
                return;
            }

            _suspendedByOwner = false;
            // This path handles resuming before Activate. The runtime is resumed with false and no
            // events are started, because nothing is subscribed yet; the next Activate queues the
            // real evaluation.
            if (!_activated)
            {
                _runtime.Resume(false);
                return;
            }

            if (_configuration.HasPresetAutomation())
            {
                RunOnDispatcher(StartEvents);
                _runtimeParked = false;
                _runtime.Resume(true);
            }
            else
            {
                // Without preset automation, the runtime stays suspended and is only recorded as
                // parked, so the next evaluation that finds automation resumes it.
                RunOnDispatcher(StopEvents);
                _runtimeParked = true;
            }

            _log.Information(StringTable.aGo(), StringTable.LoadString3857() + reason + StringTable.y());
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private void HandleForegroundChanged()
    {
        _runtime.RequestEvaluation();
    }

    /// <summary>
    /// Hands an applied preset to the controller.
    /// </summary>
    /// <param name="notification">
    /// Observed monitor topology for a committed preset.
    /// </param>
    private Task HandlePresetApplied(PresetAppliedNotification notification) => ObservePresetAppliedAsync(notification);

    private async Task ObservePresetAppliedAsync(PresetAppliedNotification notification)
    {
        try
        {
            await _controller.ObservePresetAppliedAsync(notification, default(CancellationToken)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(StringTable.aGo(), StringTable.LoadString3854(), ex);
        }
    }

    /// <summary>
    /// Invoked for routine topology-watch refreshes.
    /// </summary>
    private void HandleMonitorsRefreshed(object? sender, EventArgs eventArgs)
    {
        // This is fire-and-forget from an event handler. RefreshContinuationAsync catches and logs
        // its own failures, so the discarded task never faults unobserved.
        _ = RefreshContinuationAsync();
    }

    private async Task RefreshContinuationAsync()
    {
        // These flags are read without the gate. A suspend or dispose racing this check is caught
        // by the re-check before RequestEvaluation.
        if (!_activated || _disposeRequested || _detached)
        {
            return;
        }

        try
        {
            await _controller.ReconcileTopologyAsync(default(CancellationToken)).ConfigureAwait(false);
            // A refresh only asks for an evaluation when the runtime is live. A suspended or
            // parked runtime must not be poked; it is restarted through the evaluation or resume
            // paths.
            if (!_suspendedByOwner && !_runtimeParked && _configuration.HasPresetAutomation())
            {
                _runtime.RequestEvaluation();
            }
        }
        catch (Exception ex)
        {
            _log.Error(StringTable.aGo(), StringTable.LoadString3856(), ex);
        }
    }

    private void StartEvents()
    {
        // _eventsStarted makes Start and Stop idempotent. They are called from several paths and
        // only run on the dispatcher thread, which is what keeps this flag consistent.
        if (_eventsStarted)
        {
            return;
        }

        _events.Start();
        _eventsStarted = true;
    }

    private void StopEvents()
    {
        if (!_eventsStarted)
        {
            return;
        }

        _events.Stop();
        _eventsStarted = false;
    }

    private void RunOnDispatcher(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // The Send priority makes the action run ahead of other queued dispatcher work. Invoke
        // blocks the caller until it completes, so flag changes made inside the action are visible
        // to the caller afterwards.
        _dispatcher.Invoke(action, DispatcherPriority.Send);
    }

    /// <summary>
    /// Stops the event source, unsubscribes events and releases the event source.
    /// </summary>
    public void Dispose()
    {
        RunOnDispatcher(DisposeCore);
    }

    /// <summary>
    /// Subscribes to foreground, preset and monitor events.
    /// </summary>
    private void ActivateCore()
    {
        // Activation is one-shot. Repeated calls would subscribe the handlers twice and queue
        // extra evaluations.
        if (_activated || _disposeRequested || _detached)
        {
            return;
        }

        _activated = true;
        _events.Changed += HandleForegroundChanged;
        _mainViewModel.PresetApplied += HandlePresetApplied;
        _mainViewModel.MonitorsRefreshed += HandleMonitorsRefreshed;
        QueueEvaluation();
    }

    /// <summary>
    /// Stops the event source when preset automation is gone and queues an evaluation.
    /// </summary>
    private void ReevaluateCore()
    {
        if (!_activated || _disposeRequested || _detached)
        {
            return;
        }

        // Events are stopped right away on the dispatcher instead of waiting for the queued
        // evaluation, so foreground events stop as soon as automation is removed.
        if (!_configuration.HasPresetAutomation())
        {
            StopEvents();
        }

        QueueEvaluation();
    }

    /// <summary>
    /// Marks the coordinator disposed and releases process-level resources.
    /// </summary>
    private void DisposeCore()
    {
        // _disposeRequested makes Dispose idempotent, so the event source is disposed once.
        if (_disposeRequested)
        {
            return;
        }

        _disposeRequested = true;
        StopEvents();
        // Handlers are subscribed only by ActivateCore, so they are unsubscribed only when it
        // actually ran.
        if (_activated)
        {
            _events.Changed -= HandleForegroundChanged;
            _mainViewModel.PresetApplied -= HandlePresetApplied;
            _mainViewModel.MonitorsRefreshed -= HandleMonitorsRefreshed;
        }

        ((IDisposable)_events).Dispose();
    }
}
