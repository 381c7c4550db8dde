/*
 * Keeps the application layer in line with the foreground application, through a controller that
 * other owners can also drive. RequestEvaluation folds requests into a single background loop,
 * which runs evaluation passes until no new request has arrived and then completes the idle
 * waiter. Each pass resolves the foreground application and picks an automation and preset from a
 * configuration snapshot. It then deactivates or activates layers through the controller,
 * recording a layer in `owned` only when the controller reports it active. When no rule matches,
 * deactivation waits for a grace timer, and a generation counter discards stale expirations.
 * SuspendAsync pauses control, cancels the running pass, waits for idle and releases the layer;
 * Resume lifts the pause.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed class ApplicationLayerRuntime
{
    /// <summary>
    /// How long an owned layer survives after no rule matches; leaving a matched app and returning
    /// within 10 seconds keeps the same layer with no deactivate and activate cycle.
    /// </summary>
    public static readonly TimeSpan NoRuleGracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Guards every mutable field below; controller, provider and scheduler calls are made outside
    /// it.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Taken only by SuspendAsync, so concurrent suspends run one after another; evaluation passes
    /// never take it.
    /// </summary>
    private readonly SemaphoreSlim _evaluationLock = new(1, 1);
    private readonly IApplicationLayerConfigurationProvider configuration;
    private readonly IApplicationProcessProvider processProvider;
    private readonly IApplicationLayerController controller;
    private readonly IApplicationLayerSchedulerRuntime schedulers;

    /// <summary>
    /// The layer this runtime activated; it is set only after the controller reports the same
    /// automation id as active.
    /// </summary>
    private OwnedLayerState? owned;
    private IDisposable? noRuleGraceTimer;
    /// <summary>
    /// Incremented on every schedule and clear, so a timer callback carrying an older value is
    /// ignored.
    /// </summary>
    private long noRuleGraceGeneration;
    private bool noRuleGracePending;
    private bool noRuleGraceExpired;
    /// <summary>
    /// A bool, not a counter: any number of requests made during a pass lead to exactly one further
    /// pass.
    /// </summary>
    private bool evaluationRequested;
    private bool evaluationRunning;
    private bool controlPaused;
    private CancellationTokenSource? evaluationCancellation;
    /// <summary>
    /// Created when a loop starts and completed when the loop ends with nothing pending.
    /// </summary>
    private TaskCompletionSource<bool>? idleWaiter;

    public ApplicationLayerRuntime(
        IApplicationLayerConfigurationProvider configuration,
        IApplicationProcessProvider processProvider,
        IApplicationLayerController controller
    )
        : this(configuration, processProvider, controller, new ApplicationLayerSchedulerRuntime()) { }

    internal ApplicationLayerRuntime(
        IApplicationLayerConfigurationProvider? configuration,
        IApplicationProcessProvider? processProvider,
        IApplicationLayerController? controller,
        IApplicationLayerSchedulerRuntime? schedulers
    )
    {
        this.configuration =
            configuration
            ?? throw new ArgumentNullException(nameof(configuration));
        this.processProvider =
            processProvider
            ?? throw new ArgumentNullException(nameof(processProvider));
        this.controller =
            controller ?? throw new ArgumentNullException(nameof(controller));
        this.schedulers =
            schedulers ?? throw new ArgumentNullException(nameof(schedulers));
    }

    public Guid? ActiveAutomationId
    {
        get
        {
            lock (_syncRoot)
            {
                return owned?.AutomationId;
            }
        }
    }

    public Guid? ActivePresetId
    {
        get
        {
            lock (_syncRoot)
            {
                return owned?.PresetId;
            }
        }
    }

    /// <summary>
    /// Returns the current loop's waiter, or a completed task when no loop is pending or running.
    /// </summary>
    internal Task WaitUntilIdleAsync()
    {
        lock (_syncRoot)
        {
            return evaluationRequested || evaluationRunning
                ? idleWaiter?.Task ?? Task.CompletedTask
                : Task.CompletedTask;
        }
    }

    internal bool HasPendingGraceState()
    {
        lock (_syncRoot)
        {
            return noRuleGracePending || noRuleGraceExpired;
        }
    }

    public void RequestEvaluation()
    {
        bool shouldStart = false;
        lock (_syncRoot)
        {
            // While paused, requests are dropped rather than queued; Resume issues a fresh one.
            if (controlPaused)
            {
                return;
            }
            evaluationRequested = true;
            if (!evaluationRunning)
            {
                evaluationRunning = true;
                idleWaiter = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously
                );
                shouldStart = true;
            }
        }

        if (shouldStart)
        {
            // Started outside the lock and not awaited; the loop reports completion through
            // idleWaiter.
            _ = Task.Run(RunEvaluationLoopAsync);
        }
    }

    private async Task RunEvaluationLoopAsync()
    {
        try
        {
            while (true)
            {
                bool hasRequest;
                lock (_syncRoot)
                {
                    // Take-and-clear, so a request arriving during the pass sets the flag again
                    // and triggers another iteration.
                    hasRequest = evaluationRequested;
                    evaluationRequested = false;
                }

                if (!hasRequest)
                {
                    break;
                }

                try
                {
                    // The pass result is discarded here, and exceptions are swallowed so one
                    // failing pass does not stop later requests.
                    await EvaluateRequestAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Evaluation is advisory.
                }
            }
        }
        finally
        {
            TaskCompletionSource<bool>? completedWaiter = null;
            bool shouldContinue = false;
            lock (_syncRoot)
            {
                // A request can arrive after the loop's last check while evaluationRunning is
                // still true, so RequestEvaluation would not start a loop; this recheck starts one
                // and keeps the waiter open.
                evaluationRunning = false;
                if (evaluationRequested)
                {
                    evaluationRunning = true;
                    shouldContinue = true;
                }
                else
                {
                    completedWaiter = idleWaiter;
                    idleWaiter = null;
                }
            }

            if (shouldContinue)
            {
                _ = Task.Run(RunEvaluationLoopAsync);
            }
            else
            {
                // Completed outside the lock; RunContinuationsAsynchronously keeps awaiting code
                // from running inline here.
                completedWaiter?.TrySetResult(true);
            }
        }
    }

    private async Task<bool> EvaluateRequestAsync()
    {
        CancellationTokenSource cancellation;
        lock (_syncRoot)
        {
            if (controlPaused)
            {
                return true;
            }
            // A fresh source per pass is published so SuspendAsync can cancel exactly the pass in
            // flight.
            cancellation = new CancellationTokenSource();
            evaluationCancellation = cancellation;
        }

        try
        {
            return await EvaluateCoreAsync(cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return true;
        }
        finally
        {
            lock (_syncRoot)
            {
                // Cleared only if the field still refers to this pass's source.
                if (ReferenceEquals(evaluationCancellation, cancellation))
                {
                    evaluationCancellation = null;
                }
            }
            // SuspendAsync may have read the source just before this, so its Cancel call handles
            // ObjectDisposedException.
            cancellation.Dispose();
        }
    }

    private async Task<bool> EvaluateCoreAsync(CancellationToken cancellationToken)
    {
        ForegroundApplicationResolution resolution;
        try
        {
            resolution = processProvider.ResolveForegroundApplication();
        }
        catch
        {
            return false;
        }

        // If the foreground cannot be resolved, the pass leaves ownership and the layer as they
        // are.
        if (resolution.Kind == ForegroundApplicationResolutionKind.Unavailable)
        {
            return false;
        }

        ApplicationLayerConfigurationSnapshot configurationSnapshot;
        try
        {
            configurationSnapshot = configuration.GetSnapshot();
        }
        catch
        {
            return false;
        }

        // Null when the application is not identified, no automation matches, or its preset is
        // missing, which sends the pass down the no-rule path.
        OwnedLayerState? desired = resolution.Kind
            == ForegroundApplicationResolutionKind.Identified
            && resolution.Application is { } application
                ? SelectDesiredState(configurationSnapshot, application)
                : null;
        Guid? activeLayer = controller.ActiveLayerId;

        OwnedLayerState? current;
        lock (_syncRoot)
        {
            current = owned;
        }

        // The controller has no layer but ownership was recorded, so the layer was dropped
        // elsewhere; ownership and grace are forgotten and the pass continues as if nothing were
        // owned.
        if (activeLayer is null)
        {
            if (current is not null)
            {
                lock (_syncRoot)
                {
                    owned = null;
                }
                ClearNoRuleGrace();
                current = null;
            }
        }
        else if (current is null || current.AutomationId != activeLayer)
        {
            // Another owner holds the active layer. Preserve it and
            // wait until it releases the control slot.
            lock (_syncRoot)
            {
                owned = null;
            }
            ClearNoRuleGrace();
            return true;
        }

        if (desired is null)
        {
            return await EvaluateWithoutRuleAsync(current, cancellationToken).ConfigureAwait(false);
        }

        // A matching rule cancels any pending or expired grace, so returning to a matched app
        // stops the countdown.
        ClearNoRuleGrace();
        // Compares only automation and preset ids, so the same rule on the same preset leaves the
        // layer untouched.
        if (current is not null && current.Matches(desired))
        {
            return false;
        }

        // Switching layers: our layer is deactivated first, and if that fails or the slot is still
        // occupied, ownership is resynced and nothing is activated.
        if (current is not null)
        {
            try
            {
                await controller.DeactivateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                SyncOwnershipWithController(current);
                return true;
            }

            if (controller.ActiveLayerId is not null)
            {
                SyncOwnershipWithController(current);
                return true;
            }

            // Ownership is dropped only after the controller confirms the slot is empty.
            lock (_syncRoot)
            {
                owned = null;
            }
        }

        try
        {
            await controller
                .ActivateAsync(desired.AutomationId, desired.Preset, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Even after a failed activation, the controller may report the layer active, so it is
            // recorded; otherwise stale ownership is cleared.
            SyncOwnershipWithController(desired);
            return true;
        }

        SyncOwnershipWithController(desired);
        // True when the controller does not show the desired layer as active after activation.
        return controller.ActiveLayerId != desired.AutomationId;
    }

    /// <summary>
    /// No rule matches: with nothing owned, only grace is cleared; before expiry the layer is kept
    /// and a timer is started once; after expiry the layer is deactivated.
    /// </summary>
    private async Task<bool> EvaluateWithoutRuleAsync(
        OwnedLayerState? current,
        CancellationToken cancellationToken)
    {
        if (current is null)
        {
            ClearNoRuleGrace();
            return false;
        }

        bool graceExpired;
        bool shouldSchedule;
        lock (_syncRoot)
        {
            graceExpired = noRuleGraceExpired;
            // Scheduling only when neither pending nor expired stops repeated passes from
            // restarting the 10 second timer.
            shouldSchedule = !noRuleGracePending && !noRuleGraceExpired;
        }

        if (!graceExpired)
        {
            if (shouldSchedule)
            {
                ScheduleNoRuleGrace();
            }
            return false;
        }

        try
        {
            await controller.DeactivateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            SyncOwnershipWithController(current);
            return true;
        }

        // Ownership and grace are cleared only once the controller reports an empty slot;
        // otherwise ownership follows what the controller reports.
        if (controller.ActiveLayerId is null)
        {
            lock (_syncRoot)
            {
                owned = null;
            }
            ClearNoRuleGrace();
            return false;
        }

        SyncOwnershipWithController(current);
        return true;
    }

    /// <summary>
    /// Null when no automation matches, it has no preset id, or that id is not among the snapshot's
    /// presets; null preset entries are skipped.
    /// </summary>
    private static OwnedLayerState? SelectDesiredState(
        ApplicationLayerConfigurationSnapshot snapshot,
        ApplicationIdentity application)
    {
        Automation? automation = ApplicationAutomationMatcher.SelectBestMatch(
            snapshot.Automations,
            application.ExecutableName,
            application.ExecutablePath);
        if (automation?.PresetId is not { } presetId)
        {
            return null;
        }

        Preset? preset = snapshot.Presets.FirstOrDefault(candidate => candidate is not null && candidate.Id == presetId);
        return preset is null
            ? null
            : new OwnedLayerState(automation.Id, presetId, preset);
    }

    /// <summary>
    /// Order matters: pausing and dropping pending requests stops new passes, cancelling and
    /// waiting for idle ensures no pass still touches the controller, and only then is our layer
    /// released.
    /// </summary>
    public async Task SuspendAsync(ApplicationLayerSuspendMode mode)
    {
        await _evaluationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            Task idleWait;
            CancellationTokenSource? cancellation;
            lock (_syncRoot)
            {
                controlPaused = true;
                evaluationRequested = false;
                idleWait = evaluationRunning
                    ? idleWaiter?.Task ?? Task.CompletedTask
                    : Task.CompletedTask;
                cancellation = evaluationCancellation;
            }

            ClearNoRuleGrace();
            try
            {
                cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The evaluation finished and released its source after it was read above.
            }
            await idleWait.ConfigureAwait(false);

            try
            {
                OwnedLayerState? current;
                lock (_syncRoot)
                {
                    current = owned;
                }

                // The layer is released only if the controller still holds the one we own; Restore
                // deactivates it, and any other mode abandons it.
                if (current is not null && controller.ActiveLayerId == current.AutomationId)
                {
                    if (mode == ApplicationLayerSuspendMode.Restore)
                    {
                        await controller.DeactivateAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        await controller.AbandonAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Ownership is dropped even if the controller call throws; the exception still
                // reaches the caller.
                lock (_syncRoot)
                {
                    owned = null;
                }
            }
        }
        finally
        {
            _evaluationLock.Release();
        }
    }

    /// <summary>
    /// Passing false lifts the pause without starting a pass immediately.
    /// </summary>
    public void Resume(bool requestEvaluation = true)
    {
        lock (_syncRoot)
        {
            controlPaused = false;
        }

        if (requestEvaluation)
        {
            RequestEvaluation();
        }
    }

    private void ScheduleNoRuleGrace()
    {
        long generation;
        lock (_syncRoot)
        {
            if (noRuleGracePending || noRuleGraceExpired)
            {
                return;
            }
            generation = ++noRuleGraceGeneration;
            noRuleGracePending = true;
        }

        // The timer is created outside the lock; the recheck below disposes it if ClearNoRuleGrace
        // ran meanwhile, for example when generation 4 is scheduled and a clear moves it to 5.
        IDisposable timer = schedulers.CreateNoRuleGrace(NoRuleGracePeriod, () => ExpireNoRuleGrace(generation));

        lock (_syncRoot)
        {
            if (noRuleGracePending && noRuleGraceGeneration == generation)
            {
                noRuleGraceTimer = timer;
                return;
            }

            timer.Dispose();
        }
    }

    /// <summary>
    /// Ignores callbacks from cleared or superseded timers; otherwise it marks grace expired and
    /// requests a pass, which performs the deactivation.
    /// </summary>
    private void ExpireNoRuleGrace(long generation)
    {
        lock (_syncRoot)
        {
            if (!noRuleGracePending || noRuleGraceGeneration != generation)
            {
                return;
            }

            noRuleGracePending = false;
            noRuleGraceExpired = true;
            noRuleGraceTimer = null;
        }
        RequestEvaluation();
    }

    private void ClearNoRuleGrace()
    {
        IDisposable? timer;
        lock (_syncRoot)
        {
            // Bumping the generation invalidates a timer still being created and any callback
            // already queued.
            noRuleGraceGeneration++;
            noRuleGracePending = false;
            noRuleGraceExpired = false;
            timer = noRuleGraceTimer;
            noRuleGraceTimer = null;
        }
        timer?.Dispose();
    }

    /// <summary>
    /// Adopts the given state when the controller reports its automation id, and clears ownership
    /// that disagrees with the controller; otherwise ownership is left unchanged.
    /// </summary>
    private void SyncOwnershipWithController(OwnedLayerState state)
    {
        Guid? actualLayer = controller.ActiveLayerId;
        lock (_syncRoot)
        {
            if (actualLayer is not null && actualLayer == state.AutomationId)
            {
                owned = state;
            }
            else if (
                owned is not null
                && (actualLayer is null || owned.AutomationId != actualLayer)
            )
            {
                owned = null;
            }
        }
    }

    private sealed record OwnedLayerState(
        Guid AutomationId,
        Guid PresetId,
        Preset Preset)
    {
        /// <summary>
        /// Ignores the Preset instance, so changes inside a preset with the same id do not trigger
        /// reactivation.
        /// </summary>
        public bool Matches(OwnedLayerState other)
        {
            return AutomationId == other.AutomationId && PresetId == other.PresetId;
        }
    }
}
