/*
 * Applies a preset's window placements by moving one running window per entry into a zone of a
 * chosen display. It first waits until repeated geometry reads agree. It then checks each entry's
 * zone, identity, duplicate key, display and geometry, and looks for exactly one visible, eligible
 * matching window. Entries with no window can be launched and polled until one stable window
 * appears. Launch attempts are shared across calls through a lock-guarded dictionary keyed by
 * identity stable key. The ready targets are placed in one batch passed to admitFinalBatch, which
 * rechecks geometry and the window before restoring and moving it. Whenever isCurrent turns false,
 * entries not yet reported are returned as stale.
 */
using System.Text.Json;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Holds no per-call state except the launch-attempt dictionary, which every concurrent ApplyAsync
/// call on the same instance shares under launchAttemptsLock.
/// </summary>
public class WindowPlacementService
{
    private readonly IWindowPlacementBackend backend;
    /// <summary>
    /// Every wait in the service goes through this delegate, both geometry sampling and launch
    /// polling, so tests can supply a delay that does not really sleep.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
    private readonly TimeSpan sampleDelay;
    /// <summary>
    /// Total number of geometry reads allowed while waiting for two consecutive reads to agree, the
    /// first read included.
    /// </summary>
    private readonly int maximumGeometrySamples;
    private readonly Action<string>? diagnosticCallback;
    private readonly IApplicationLauncher applicationLauncher;
    private readonly TimeSpan launchPollInterval;
    private readonly TimeSpan launchTimeout;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// May be null; it is passed as is to identity matching and never checked here.
    /// </summary>
    private readonly IWindowPlacementIdentityFileSystem? identityFileSystem;
    /// <summary>
    /// Guards launchAttempts, because reservations from separate ApplyAsync calls can run at the
    /// same time.
    /// </summary>
    private readonly object launchAttemptsLock = new();
    /// <summary>
    /// Maps an identity stable key to the launch in progress for it. Keys compare
    /// case-insensitively, so keys that differ only in case share one attempt.
    /// </summary>
    private readonly Dictionary<string, LaunchAttempt> launchAttempts = new(StringComparer.OrdinalIgnoreCase);

    public WindowPlacementService(
        IWindowPlacementBackend backend,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        TimeSpan? sampleDelay = null,
        int maximumGeometrySamples = 6,
        Action<string>? diagnosticCallback = null,
        IApplicationLauncher? applicationLauncher = null,
        TimeSpan? launchPollInterval = null,
        TimeSpan? launchTimeout = null,
        TimeProvider? timeProvider = null,
        IWindowPlacementIdentityFileSystem? identityFileSystem = null)
    {
        this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
        this.delayAsync = delayAsync ?? (static (delay, token) => Task.Delay(delay, token));
        this.sampleDelay = sampleDelay ?? TimeSpan.FromMilliseconds(50);
        // Clamped to at least 2 so there is always a second read to compare against. A value of 0
        // or 1 becomes 2, which means one delay and two reads.
        this.maximumGeometrySamples = Math.Max(2, maximumGeometrySamples);
        this.diagnosticCallback = diagnosticCallback;
        this.applicationLauncher = applicationLauncher ?? new NoOpApplicationLauncher();
        this.launchPollInterval = launchPollInterval ?? TimeSpan.FromMilliseconds(100);
        this.launchTimeout = launchTimeout ?? TimeSpan.FromSeconds(10);
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.identityFileSystem = identityFileSystem;
    }

    /// <summary>
    /// Number of identity keys that still have a recorded launch attempt. An entry leaves the
    /// dictionary only when its last reservation is released.
    /// </summary>
    internal int ActiveLaunchAttemptCount
    {
        get
        {
            lock (this.launchAttemptsLock)
            {
                return this.launchAttempts.Count;
            }
        }
    }

    /// <summary>
    /// The null checks throw at once, before any Task exists. With no isCurrent the plan never goes
    /// stale, and with no admitFinalBatch the final batch runs inline through RunImmediately.
    /// </summary>
    public Task<WindowPlacementApplicationResult> ApplyAsync(
        Preset preset,
        IReadOnlyList<MonitorSnapshot> monitors,
        CancellationToken cancellationToken = default,
        Func<bool>? isCurrent = null,
        Func<Action, bool>? admitFinalBatch = null)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(monitors);
        return this.ApplyCoreAsync(preset, monitors, cancellationToken, isCurrent ?? (static () => true), admitFinalBatch ?? RunImmediately);
    }

    /// <summary>
    /// Each entry ends in at most one result, because Report keeps only the first result per entry.
    /// The returned flag is true only when the run ended because the plan went stale or the final
    /// batch was refused.
    /// </summary>
    private async Task<WindowPlacementApplicationResult> ApplyCoreAsync(Preset preset, IReadOnlyList<MonitorSnapshot> monitors, CancellationToken cancellationToken, Func<bool> isCurrent, Func<Action, bool> admitFinalBatch)
    {
        // Null entries are dropped, and the method works on the Clone() results rather than on the
        // preset's own objects.
        WindowPlacement[] placements = (preset.WindowPlacements ?? new List<WindowPlacement>()).Where(static entry => entry != null).Select(static entry => entry.Clone()).ToArray();
        // An empty plan returns no results and is not marked stale, even if isCurrent is already
        // false.
        if (placements.Length == 0)
        {
            return new WindowPlacementApplicationResult(Array.Empty<WindowPlacementResult>(), false);
        }

        // Staleness is checked before any native geometry read, so a plan that is already outdated
        // costs nothing.
        if (!isCurrent())
        {
            foreach (WindowPlacement entry in placements)
            {
                this.WriteDiagnostic(entry, entry.ExecutablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, "Entry skipped: the application plan is stale.");
            }

            return CreateStaleResult(placements);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Returns null if a read throws, if the samples never settle, or if the plan goes stale
        // between samples.
        IReadOnlyList<WindowPlacementGeometry>? geometry = await this.ReadStableGeometryAsync(monitors, cancellationToken, isCurrent).ConfigureAwait(false);
        // Checked again because sampling awaits delays, and the plan may have been replaced in the
        // meantime.
        if (!isCurrent())
        {
            foreach (WindowPlacement entry in placements)
            {
                this.WriteDiagnostic(entry, entry.ExecutablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, "Entry skipped: the application plan is stale.");
            }

            return CreateStaleResult(placements);
        }

        // When geometry cannot be read, every entry is reported Skipped, but the result is not
        // flagged stale.
        if (geometry is null)
        {
            foreach (WindowPlacement entry in placements)
            {
                this.WriteDiagnostic(entry, entry.ExecutablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, "Entry skipped: Windows geometry could not be read.");
            }

            return new WindowPlacementApplicationResult(placements.Select(static entry => CreateSkippedResult(entry, "Entry skipped: Windows geometry could not be read.")).ToArray(), false);
        }

        // Monitors with a blank DisplayPath are dropped first. Any StableId still shared by two or
        // more monitors is then dropped entirely, so it is treated as absent rather than resolved
        // arbitrarily. For example, two monitors with StableId "A" put neither in the dictionary,
        // and entries for "A" are skipped as absent.
        Dictionary<string, MonitorSnapshot> monitorsById = monitors
            .Where(static monitor => !string.IsNullOrWhiteSpace(monitor.Identity.DisplayPath))
            .GroupBy(static monitor => monitor.Identity.StableId, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single(), StringComparer.OrdinalIgnoreCase);
        List<ReadyTarget> readyTargets = new();
        List<LaunchTarget> launchTargets = new();
        List<WindowPlacementResult> results = new();
        // Compares by reference, so two entries that are equal by value are still tracked as
        // separate entries.
        HashSet<WindowPlacement> reported = new(ReferenceEqualityComparer.Instance);
        // Holds identity stable keys already accepted in this run, so the first entry for a given
        // application wins.
        HashSet<string> seenKeys = new(StringComparer.OrdinalIgnoreCase);
        // The checks run in a fixed order: zone, identity, duplicate key, display, geometry, then
        // window count. The first check that fails reports the entry and moves on to the next one.
        foreach (WindowPlacement entry in placements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!WindowPlacementZones.IsKnown(entry.Zone))
            {
                Report(entry, CreateSkippedResult(entry, "Entry skipped: the zone value is invalid."));
                this.WriteDiagnostic(entry, entry.ExecutablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, "Entry skipped: the zone value is invalid.");
                continue;
            }

            if (!WindowPlacementApplicationIdentity.TryFrom(entry, out WindowPlacementApplicationIdentity identity, out string identityError))
            {
                Report(entry, CreateSkippedResult(entry, identityError));
                this.WriteDiagnostic(entry, entry.ExecutablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, identityError);
                continue;
            }

            // Uses the identity's executable path when it has one, and otherwise falls back to the
            // path stored in the entry. Only diagnostics use it.
            string executablePath = identity.ExecutablePath.Length > 0 ? identity.ExecutablePath : entry.ExecutablePath;
            // A later entry that resolves to an identity key already seen is skipped, even if it
            // targets a different display or zone.
            if (!seenKeys.Add(identity.StableKey))
            {
                Report(entry, CreateSkippedResult(entry, "Entry skipped: duplicate application identity."));
                this.WriteDiagnostic(entry, executablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, "Entry skipped: duplicate application identity.");
                continue;
            }

            if (!monitorsById.TryGetValue(entry.DisplayStableId, out MonitorSnapshot? monitor))
            {
                Report(entry, CreateSkippedResult(entry, "Entry skipped: the configured display identity is absent."));
                this.WriteDiagnostic(entry, executablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, "Entry skipped: the configured display identity is absent.");
                continue;
            }

            // The geometry must match both the monitor's StableId and its DisplayPath. Exactly one
            // match is required, and zero or several matches skip the entry with different
            // details.
            WindowPlacementGeometry[] matchedGeometry = geometry.Where(item => string.Equals(item.DisplayStableId, monitor.Identity.StableId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.DisplayPath, monitor.Identity.DisplayPath, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matchedGeometry.Length != 1)
            {
                string geometryDetail = matchedGeometry.Length == 0 ? "Entry skipped: the configured display identity is absent." : "Entry skipped: the configured display identity is ambiguous.";
                Report(entry, CreateSkippedResult(entry, geometryDetail));
                this.WriteDiagnostic(entry, executablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, geometryDetail);
                continue;
            }

            IReadOnlyList<WindowPlacementWindow> candidates;
            try
            {
                // Keeps only windows that are visible, eligible, and whose executable path or
                // AUMID matches the identity. FindMatchingWindows applies the same filter.
                candidates = this.backend.FindEligibleWindows(identity).Where(window => window.IsVisible && window.IsEligible && identity.Matches(window.ExecutablePath, window.ApplicationUserModelId, this.identityFileSystem)).ToArray();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                string matchError = "Entry skipped: native window match failed: " + ex.Message;
                Report(entry, CreatePartialResult(entry, matchError));
                this.WriteDiagnostic(entry, executablePath, Array.Empty<WindowPlacementWindow>(), null, null, null, matchError);
                continue;
            }

            if (candidates.Count == 0)
            {
                // The work area is captured now so the launched window can later be placed against
                // the geometry that was validated here.
                if (entry.LaunchIfMissing)
                {
                    launchTargets.Add(new LaunchTarget(entry, identity, monitor.Identity.StableId, monitor.Identity.DisplayPath, matchedGeometry[0].WorkArea));
                }
                else
                {
                    Report(entry, CreateSkippedResult(entry, "Entry skipped: no visible normal-state window with that application identity exists."));
                    this.WriteDiagnostic(entry, executablePath, candidates, null, null, null, "Entry skipped: no visible normal-state window with that application identity exists.");
                }

                continue;
            }

            // Two or more matching windows are never guessed between. The entry is reported
            // Partial and left untouched.
            if (candidates.Count != 1)
            {
                string countDetail = $"Entry skipped: {candidates.Count} visible normal-state candidate windows match the identity; no placement action was taken.";
                Report(entry, CreatePartialResult(entry, countDetail));
                this.WriteDiagnostic(entry, executablePath, candidates, null, null, null, countDetail);
                continue;
            }

            // Records the selected window and the validated work area. Placement later requires
            // both to be unchanged.
            readyTargets.Add(new ReadyTarget(entry, identity, candidates[0], candidates, monitor.Identity.StableId, monitor.Identity.DisplayPath, matchedGeometry[0].WorkArea));
        }

        if (launchTargets.Count > 0)
        {
            // Launched windows that settle are appended to readyTargets. Failures and timeouts are
            // reported straight away through Report.
            LaunchOutcome outcome = await this.LaunchAndWaitAsync(launchTargets, readyTargets, Report, cancellationToken, isCurrent, admitFinalBatch).ConfigureAwait(false);
            if (outcome == LaunchOutcome.Stale)
            {
                // Collects the entries that are still unreported. The added set matters because a
                // launched entry can appear in both launchTargets and readyTargets with the same
                // Placement object, and must be reported stale only once.
                List<WindowPlacement> staleEntries = new();
                HashSet<WindowPlacement> added = new(ReferenceEqualityComparer.Instance);
                foreach (LaunchTarget target in launchTargets)
                {
                    if (!reported.Contains(target.Placement) && added.Add(target.Placement))
                    {
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, Array.Empty<WindowPlacementWindow>(), null, target.WorkArea.ForZone(target.Placement.Zone), null, "Entry skipped: the application plan is stale.");
                        staleEntries.Add(target.Placement);
                    }
                }

                foreach (ReadyTarget target in readyTargets)
                {
                    if (!reported.Contains(target.Placement) && added.Add(target.Placement))
                    {
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, target.Candidates, target.SelectedWindow, target.WorkArea.ForZone(target.Placement.Zone), null, "Entry skipped: the application plan is stale.");
                        staleEntries.Add(target.Placement);
                    }
                }

                return CompleteAsStale(staleEntries);
            }
        }

        // Nothing is left to place. Whatever was reported is returned, and the result is not
        // flagged stale.
        if (readyTargets.Count == 0)
        {
            return new WindowPlacementApplicationResult(results, false);
        }

        // Checked again before asking for final admission, because the launch wait may have taken
        // seconds.
        if (!isCurrent())
        {
            foreach (ReadyTarget target in readyTargets)
            {
                if (!reported.Contains(target.Placement))
                {
                    this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, target.Candidates, target.SelectedWindow, target.WorkArea.ForZone(target.Placement.Zone), null, "Entry skipped: the application plan is stale.");
                }
            }

            return CompleteAsStale(readyTargets.Select(static target => target.Placement));
        }

        // admitFinalBatch decides whether PlaceReadyTargets runs. If it returns false, every ready
        // entry not yet reported is closed as stale. Entries the batch did report keep their
        // results, because Report ignores later reports.
        if (!admitFinalBatch(PlaceReadyTargets))
        {
            foreach (ReadyTarget target in readyTargets)
            {
                if (!reported.Contains(target.Placement))
                {
                    this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, target.Candidates, target.SelectedWindow, target.WorkArea.ForZone(target.Placement.Zone), null, "Entry was not attempted: final launch admission was lost.");
                }
            }

            return CompleteAsStale(readyTargets.Select(static target => target.Placement));
        }

        return new WindowPlacementApplicationResult(results, false);

        // Only the first result for an entry is kept, so stale sweeps never overwrite a result
        // that was already recorded.
        void Report(WindowPlacement entry, WindowPlacementResult result)
        {
            if (reported.Add(entry))
            {
                results.Add(result);
            }
        }

        // Adds stale Skipped results for entries not yet reported and sets the stale flag on the
        // returned result.
        WindowPlacementApplicationResult CompleteAsStale(IEnumerable<WindowPlacement> entries)
        {
            foreach (WindowPlacement entry in entries)
            {
                Report(entry, CreateSkippedResult(entry, "Entry skipped: the application plan is stale."));
            }

            return new WindowPlacementApplicationResult(results, true);
        }

        // For each target it rechecks the plan and the geometry, re-enumerates, confirms the
        // window is the same one, revalidates, restores, then rechecks and revalidates again
        // before moving. A failure at any step reports that target and goes on to the next one.
        void PlaceReadyTargets()
        {
            foreach (ReadyTarget target in readyTargets)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!isCurrent())
                    {
                        Report(target.Placement, CreateSkippedResult(target.Placement, "Entry skipped: the application plan is stale."));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, target.Candidates, target.SelectedWindow, null, null, "Entry skipped: the application plan is stale.");
                        continue;
                    }

                    // Geometry is read again, and the display's work area must still equal the one
                    // captured when the target was validated. Otherwise the computed zone would be
                    // wrong.
                    if (!this.TryGetZoneRectangle(target, monitors, out WindowPlacementRect zoneRectangle))
                    {
                        Report(target.Placement, CreateSkippedResult(target.Placement, "Entry skipped: Windows geometry changed before placement."));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, target.Candidates, target.SelectedWindow, null, null, "Entry skipped: Windows geometry changed before placement.");
                        continue;
                    }

                    IReadOnlyList<WindowPlacementWindow> candidates;
                    try
                    {
                        // Windows are enumerated again because a window may have opened or closed
                        // since it was selected.
                        candidates = this.backend.FindEligibleWindows(target.Identity).Where(window => window.IsVisible && window.IsEligible && target.Identity.Matches(window.ExecutablePath, window.ApplicationUserModelId, this.identityFileSystem)).ToArray();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        string detail = "Entry skipped: native window re-enumeration failed: " + ex.Message;
                        Report(target.Placement, CreatePartialResult(target.Placement, detail));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, Array.Empty<WindowPlacementWindow>(), null, zoneRectangle, null, detail);
                        continue;
                    }

                    if (candidates.Count == 0)
                    {
                        Report(target.Placement, CreatePartialResult(target.Placement, "Entry skipped: no visible normal-state window with that application identity exists."));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, null, zoneRectangle, null, "Entry skipped: no visible normal-state window with that application identity exists.");
                        continue;
                    }

                    if (candidates.Count != 1)
                    {
                        string detail = $"Entry skipped: {candidates.Count} visible normal-state candidate windows match the identity; no placement action was taken.";
                        Report(target.Placement, CreatePartialResult(target.Placement, detail));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, null, zoneRectangle, null, detail);
                        continue;
                    }

                    WindowPlacementWindow candidate = candidates[0];
                    // The single match must have the same handle and process id as the window
                    // chosen earlier. A new window that merely matches the identity is not moved.
                    if (candidate.Handle != target.SelectedWindow.Handle || candidate.ProcessId != target.SelectedWindow.ProcessId)
                    {
                        string detail = "Entry skipped: the selected window changed after native re-enumeration.";
                        Report(target.Placement, CreatePartialResult(target.Placement, detail));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, null, zoneRectangle, null, detail);
                        continue;
                    }

                    WindowPlacementWindow? current = this.backend.RevalidateWindow(candidate, target.Identity);
                    if (current is null)
                    {
                        Report(target.Placement, CreatePartialResult(target.Placement, "Entry skipped: the selected native window handle is stale."));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, candidate, zoneRectangle, null, "Entry skipped: the selected native window handle is stale.");
                        continue;
                    }

                    // The window is restored to normal state before it is moved. A failed restore
                    // stops this target with the backend's message.
                    WindowPlacementNativeResult restoreResult = this.backend.RestoreToNormal(current, target.Identity);
                    if (!restoreResult.IsSuccess)
                    {
                        Report(target.Placement, CreatePartialResult(target.Placement, restoreResult.Message));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, current, zoneRectangle, restoreResult, restoreResult.Message);
                        continue;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    WindowPlacementWindow? moving = null;
                    // Restoring can change window state, so the plan, the geometry and the window
                    // are all checked once more right before Move. zoneRectangle is recomputed
                    // from this fresh read.
                    if (isCurrent() && this.TryGetZoneRectangle(target, monitors, out zoneRectangle))
                    {
                        moving = this.backend.RevalidateWindow(current, target.Identity);
                    }

                    // A null here covers three cases under one message: the plan went stale, the
                    // geometry changed, or revalidation failed.
                    if (moving is null)
                    {
                        Report(target.Placement, CreatePartialResult(target.Placement, "Entry skipped: the selected window changed before movement."));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, current, zoneRectangle, null, "Entry skipped: the selected window changed before movement.");
                        continue;
                    }

                    WindowPlacementNativeResult moveResult = this.backend.Move(moving, target.Identity, zoneRectangle);
                    // The backend's IsSuccess alone decides between Success and Partial.
                    WindowPlacementResult result = moveResult.IsSuccess
                        ? CreateSuccessResult(target.Placement, moveResult.Message)
                        : CreatePartialResult(target.Placement, moveResult.Message);
                    Report(target.Placement, result);
                    this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, moving, zoneRectangle, moveResult, moveResult.Message);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    string detail = "Entry skipped: native placement failed: " + ex.Message;
                    Report(target.Placement, CreatePartialResult(target.Placement, detail));
                    this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, target.Candidates, target.SelectedWindow, null, null, detail);
                }
            }
        }
    }

    /// <summary>
    /// The default admission simply runs the batch on the calling thread and always admits it.
    /// </summary>
    private static bool RunImmediately(Action action)
    {
        action();
        return true;
    }

    /// <summary>
    /// Returns Stale without placing anything when the plan goes stale or admission is refused.
    /// Otherwise it moves every launch target either into readyTargets or into a reported failure.
    /// Reservations taken here are always released in the finally block, including after an
    /// exception or cancellation.
    /// </summary>
    private async Task<LaunchOutcome> LaunchAndWaitAsync(IReadOnlyList<LaunchTarget> targets, List<ReadyTarget> readyTargets, Action<WindowPlacement, WindowPlacementResult> reportImmediate, CancellationToken cancellationToken, Func<bool> isCurrent, Func<Action, bool> admitFinalBatch)
    {
        if (!isCurrent())
        {
            return LaunchOutcome.Stale;
        }

        // Waits one poll interval before enumerating again, so a window that was already opening
        // has time to appear.
        await this.delayAsync(this.launchPollInterval, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!isCurrent())
        {
            return LaunchOutcome.Stale;
        }

        List<LaunchWaiter> waiters = new();
        List<LaunchReservation> reservations = new();
        // One deadline is shared by all launches this call starts. Waiters that join an existing
        // attempt use that attempt's own deadline instead.
        DateTimeOffset deadline = this.timeProvider.GetUtcNow().Add(this.launchTimeout);
        try
        {
            bool admitted = false;
            // Enumeration and launching run inside the admission callback, so launches happen only
            // when the caller admits this batch.
            if (!admitFinalBatch(delegate
            {
                // Returning here leaves admitted false, which the condition after the callback
                // treats as stale.
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                {
                    return;
                }

                admitted = true;
                foreach (LaunchTarget target in targets)
                {
                    IReadOnlyList<WindowPlacementWindow> candidates;
                    try
                    {
                        candidates = this.FindMatchingWindows(target.Identity);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        string error = "Application window enumeration failed: " + ex.Message;
                        reportImmediate(target.Placement, CreatePartialResult(target.Placement, error));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, Array.Empty<WindowPlacementWindow>(), null, target.WorkArea.ForZone(target.Placement.Zone), null, error);
                        continue;
                    }

                    // A window that appeared since validation is not launched again. It is seeded
                    // as the previous candidate, so one matching poll can make it ready.
                    if (candidates.Count == 1)
                    {
                        waiters.Add(new LaunchWaiter(target, deadline) { PreviousCandidate = candidates[0], Candidates = candidates });
                        continue;
                    }

                    if (candidates.Count > 1)
                    {
                        string detail = $"Entry skipped: {candidates.Count} visible normal-state candidate windows match the identity; no placement action was taken.";
                        reportImmediate(target.Placement, CreatePartialResult(target.Placement, detail));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, candidates, null, target.WorkArea.ForZone(target.Placement.Zone), null, detail);
                        continue;
                    }

                    // Only a new reservation starts a process. When another call already holds an
                    // unexpired attempt for the same key, this target just waits for that
                    // attempt's window.
                    LaunchReservation reservation = this.ReserveLaunchAttempt(target.Identity.StableKey, deadline);
                    reservations.Add(reservation);
                    LaunchWaiter waiter = new LaunchWaiter(target, reservation.Attempt.MaximumCompletionUtc);
                    waiters.Add(waiter);
                    if (!reservation.IsNew)
                    {
                        continue;
                    }

                    ApplicationLaunchResult launchResult;
                    try
                    {
                        launchResult = this.applicationLauncher.TryLaunch(target.Identity);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        launchResult = new ApplicationLaunchResult(false, "Application launch failed: " + ex.Message, ex);
                    }

                    // A failed or throwing launch is reported Partial, and its waiter is removed
                    // so it is not polled. Its reservation stays in reservations and is still
                    // released.
                    if (!launchResult.Started)
                    {
                        string detail = launchResult.Message;
                        reportImmediate(target.Placement, CreatePartialResult(target.Placement, detail));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, Array.Empty<WindowPlacementWindow>(), null, target.WorkArea.ForZone(target.Placement.Zone), null, detail);
                        waiters.Remove(waiter);
                    }
                }
            })
                || !admitted)
            {
                return LaunchOutcome.Stale;
            }

            // Each pass polls every waiter once, expires the waiters past their deadline, then
            // sleeps one interval.
            while (waiters.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                {
                    return LaunchOutcome.Stale;
                }

                // Iterates backwards so RemoveAt does not shift waiters that have not been visited
                // yet.
                for (int index = waiters.Count - 1; index >= 0; index--)
                {
                    LaunchWaiter waiter = waiters[index];
                    LaunchTarget target = waiter.Target;
                    IReadOnlyList<WindowPlacementWindow> enumerated;

                    try
                    {
                        enumerated = this.FindMatchingWindows(target.Identity);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        string error = "Launched application window enumeration failed: " + ex.Message;
                        reportImmediate(target.Placement, CreatePartialResult(target.Placement, error));
                        this.WriteDiagnostic(target.Placement, target.LaunchExecutablePath, Array.Empty<WindowPlacementWindow>(), null, target.WorkArea.ForZone(target.Placement.Zone), null, error);
                        waiters.RemoveAt(index);
                        continue;
                    }

                    waiter.Candidates = enumerated;
                    // Only the most recent poll counts, and this flag chooses the timeout message.
                    waiter.HadMultipleCandidates = enumerated.Count > 1;
                    if (enumerated.Count == 1)
                    {
                        WindowPlacementWindow candidate = enumerated[0];
                        WindowPlacementWindow? previous = waiter.PreviousCandidate;
                        // A window becomes ready only when the same window is seen on two polls in
                        // a row. For example, H1 then H1 makes it ready, while H1 then H2 sets H2
                        // as previous and waits another pass.
                        if (previous is not null
                            && IsSameWindow(previous, candidate, target.Identity, this.identityFileSystem))
                        {
                            readyTargets.Add(new ReadyTarget(target.Placement, target.Identity, candidate, enumerated, target.DisplayId, target.DisplayPath, target.WorkArea));
                            waiters.RemoveAt(index);
                        }
                        else
                        {
                            waiter.PreviousCandidate = candidate;
                        }
                    }
                    else
                    {
                        // Zero or several matches reset stability, so a later single window must
                        // be seen twice again.
                        waiter.PreviousCandidate = null;
                    }
                }

                if (waiters.Count == 0)
                {
                    break;
                }

                DateTimeOffset now = this.timeProvider.GetUtcNow();
                // The expired waiters are copied with ToArray first because the loop body removes
                // them from waiters.
                foreach (LaunchWaiter waiter in waiters.Where(item => item.CompletionDeadline <= now).ToArray())
                {
                    string detail = waiter.HadMultipleCandidates
                        ? $"Entry skipped: {waiter.Candidates.Count} visible normal-state candidate windows match the identity after launch; no placement action was taken."
                        : "Entry skipped: launched application produced no stable visible normal-state window within the operation-local wait bound.";
                    reportImmediate(waiter.Target.Placement, CreatePartialResult(waiter.Target.Placement, detail));
                    this.WriteDiagnostic(waiter.Target.Placement, waiter.Target.LaunchExecutablePath, waiter.Candidates, null, waiter.Target.WorkArea.ForZone(waiter.Target.Placement.Zone), null, detail);
                    waiters.Remove(waiter);
                }

                if (waiters.Count == 0)
                {
                    break;
                }

                await this.delayAsync(this.launchPollInterval, cancellationToken).ConfigureAwait(false);
            }

            return LaunchOutcome.Completed;
        }
        finally
        {
            // Each reservation is released even if it was a shared one, because reserving
            // incremented the shared Count.
            foreach (LaunchReservation reservation in reservations)
            {
                this.ReleaseLaunchAttempt(reservation.Attempt.Key, reservation.Attempt.AttemptId);
            }
        }
    }

    private IReadOnlyList<WindowPlacementWindow> FindMatchingWindows(WindowPlacementApplicationIdentity identity)
    {
        return this.backend.FindEligibleWindows(identity).Where(window => window.IsVisible && window.IsEligible && identity.Matches(window.ExecutablePath, window.ApplicationUserModelId, this.identityFileSystem)).ToArray();
    }

    /// <summary>
    /// Reuses an unexpired attempt for the key by raising its Count, and returns IsNew false so the
    /// caller does not launch again. A missing or expired attempt is replaced with a new AttemptId.
    /// Releases from holders of the replaced attempt then do nothing, because their id no longer
    /// matches.
    /// </summary>
    private LaunchReservation ReserveLaunchAttempt(string key, DateTimeOffset maximumCompletionUtc)
    {
        lock (this.launchAttemptsLock)
        {
            if (this.launchAttempts.TryGetValue(key, out LaunchAttempt? existing) && existing.MaximumCompletionUtc > this.timeProvider.GetUtcNow())
            {
                existing.Count = existing.Count + 1;
                return new LaunchReservation(existing, false);
            }

            var created = new LaunchAttempt(key, Guid.NewGuid(), maximumCompletionUtc, 1);
            this.launchAttempts[key] = created;
            return new LaunchReservation(created, true);
        }
    }

    /// <summary>
    /// Ignores a release whose AttemptId no longer matches the stored attempt. The key is removed
    /// once its last holder releases it.
    /// </summary>
    private void ReleaseLaunchAttempt(string key, Guid attemptId)
    {
        lock (this.launchAttemptsLock)
        {
            if (!this.launchAttempts.TryGetValue(key, out LaunchAttempt? existing) || existing.AttemptId != attemptId)
            {
                return;
            }

            existing.Count = existing.Count - 1;
            if (existing.Count <= 0)
            {
                this.launchAttempts.Remove(key);
            }
        }
    }

    /// <summary>
    /// Reads geometry up to maximumGeometrySamples times, waiting sampleDelay between reads, and
    /// returns the first read that equals the read just before it. For example, with 6 samples and
    /// reads A, B, B, it returns the second B after three reads. If no two consecutive reads agree,
    /// or a read throws, or the plan goes stale, it returns null.
    /// </summary>
    private async Task<IReadOnlyList<WindowPlacementGeometry>?> ReadStableGeometryAsync(IReadOnlyList<MonitorSnapshot> applicationMonitors, CancellationToken cancellationToken, Func<bool> isCurrent)
    {
        IReadOnlyList<WindowPlacementGeometry> first;
        try
        {
            first = this.backend.ReadGeometry(applicationMonitors);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        for (int attempt = 1; attempt < this.maximumGeometrySamples; attempt++)
        {
            await this.delayAsync(this.sampleDelay, cancellationToken).ConfigureAwait(false);
            if (!isCurrent())
            {
                return null;
            }

            IReadOnlyList<WindowPlacementGeometry> repeated;
            try
            {
                repeated = this.backend.ReadGeometry(applicationMonitors);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }

            if (GeometryEquals(first, repeated))
            {
                return repeated;
            }

            first = repeated;
        }

        return null;
    }

    /// <summary>
    /// Takes a fresh geometry read and requires exactly one geometry for the target's display id
    /// and path, with a work area unchanged since validation. On any failure zoneRectangle is left
    /// at its default value and false is returned.
    /// </summary>
    private bool TryGetZoneRectangle(ReadyTarget target, IReadOnlyList<MonitorSnapshot> applicationMonitors, out WindowPlacementRect zoneRectangle)
    {
        zoneRectangle = default;
        IReadOnlyList<WindowPlacementGeometry> current;
        try
        {
            current = this.backend.ReadGeometry(applicationMonitors);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }

        WindowPlacementGeometry[] matched = current.Where(geometry => string.Equals(geometry.DisplayStableId, target.DisplayId, StringComparison.OrdinalIgnoreCase) && string.Equals(geometry.DisplayPath, target.DisplayPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matched.Length != 1 || matched[0].WorkArea != target.WorkArea)
        {
            return false;
        }

        zoneRectangle = matched[0].WorkArea.ForZone(target.Placement.Zone);
        return true;
    }

    /// <summary>
    /// Compares two reads regardless of their order by sorting both on display id and then path.
    /// Matching is case-insensitive on those strings and exact on WorkArea.
    /// </summary>
    private static bool GeometryEquals(IReadOnlyList<WindowPlacementGeometry> first, IReadOnlyList<WindowPlacementGeometry> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }

        WindowPlacementGeometry[] left = first.OrderBy(static geometry => geometry.DisplayStableId, StringComparer.OrdinalIgnoreCase).ThenBy(static geometry => geometry.DisplayPath, StringComparer.OrdinalIgnoreCase).ToArray();
        WindowPlacementGeometry[] right = second.OrderBy(static geometry => geometry.DisplayStableId, StringComparer.OrdinalIgnoreCase).ThenBy(static geometry => geometry.DisplayPath, StringComparer.OrdinalIgnoreCase).ToArray();
        return left.Zip(right).All(static pair => string.Equals(pair.First.DisplayStableId, pair.Second.DisplayStableId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(pair.First.DisplayPath, pair.Second.DisplayPath, StringComparison.OrdinalIgnoreCase)
            && pair.First.WorkArea == pair.Second.WorkArea);
    }

    /// <summary>
    /// Turns every given placement into a stale Skipped result, appended after any existing
    /// results, and sets the stale flag.
    /// </summary>
    private static WindowPlacementApplicationResult CreateStaleResult(IReadOnlyList<WindowPlacement> placements, IEnumerable<WindowPlacementResult>? existing = null) => new((existing ?? Array.Empty<WindowPlacementResult>()).Concat(placements.Select(static placement => CreateSkippedResult(placement, "Entry skipped: the application plan is stale."))).ToArray(), true);

    /// <summary>
    /// The result keeps the entry's own ExecutablePath, not the path resolved from its identity.
    /// </summary>
    private static WindowPlacementResult CreateSkippedResult(WindowPlacement entry, string detail)
    {
        return new WindowPlacementResult(entry.ExecutablePath, entry.ApplicationName, entry.DisplayStableId, entry.Zone, WindowPlacementResultStatus.Skipped, detail);
    }

    private static WindowPlacementResult CreateSuccessResult(WindowPlacement entry, string detail)
    {
        return new WindowPlacementResult(entry.ExecutablePath, entry.ApplicationName, entry.DisplayStableId, entry.Zone, WindowPlacementResultStatus.Success, detail);
    }

    private static WindowPlacementResult CreatePartialResult(WindowPlacement entry, string detail)
    {
        return new WindowPlacementResult(entry.ExecutablePath, entry.ApplicationName, entry.DisplayStableId, entry.Zone, WindowPlacementResultStatus.Partial, detail);
    }

    /// <summary>
    /// Does nothing when no callback was given. Otherwise it serializes one JSON object per
    /// outcome. Exceptions from serialization or from the callback are swallowed, so diagnostics
    /// cannot change a placement result.
    /// </summary>
    private void WriteDiagnostic(WindowPlacement entry, string executablePath, IReadOnlyList<WindowPlacementWindow> candidates, WindowPlacementWindow? selected, WindowPlacementRect? targetBounds, WindowPlacementNativeResult? nativeResult, string outcomeCategory)
    {
        if (this.diagnosticCallback is null)
        {
            return;
        }

        try
        {
            // The backend's recorded bounds take precedence, and the selected window or the
            // requested zone is used only when no native result exists.
            var boundsBefore = nativeResult?.BeforeBounds ?? selected?.CurrentBounds;
            var boundsAfter = nativeResult?.TargetBounds ?? targetBounds;
            var value = new
            {
                processName = entry.ApplicationName,
                executablePath,
                candidateCount = candidates.Count,
                candidates = candidates.Select(static candidate => new { candidate.ProcessId, windowHandle = candidate.Handle.ToInt64(), candidate.Title, bounds = ToDiagnosticBounds(candidate.CurrentBounds) }).ToArray(),
                selectedHandle = selected?.Handle.ToInt64(),
                boundsBefore = ToDiagnosticBounds(boundsBefore),
                boundsAfter = ToDiagnosticBounds(boundsAfter),
                nativeOutcome = nativeResult is null ? null : new
                {
                    setWindowPositionSucceeded = nativeResult.SetWindowPosSucceeded,
                    setWindowPositionError = nativeResult.SetWindowPosError,
                    retrySetWindowPositionSucceeded = nativeResult.RetrySetWindowPosSucceeded,
                    retrySetWindowPositionError = nativeResult.RetrySetWindowPosError
                },
                immediateBounds = ToDiagnosticBounds(nativeResult?.ImmediateBounds),
                retryBounds = ToDiagnosticBounds(nativeResult?.RetryBounds),
                outcomeCategory
            };
            this.diagnosticCallback(JsonSerializer.Serialize(value));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Null bounds serialize as null rather than as an empty object.
    /// </summary>
    private static object? ToDiagnosticBounds(WindowPlacementRect? rect)
    {
        return rect is { } r ? new { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom } : null;
    }

    /// <summary>
    /// The handle and process id must both match. For a PackagedAumid identity the normalized
    /// AUMIDs must also be equal, ignoring case; for any other identity kind, both snapshots must
    /// still match the identity.
    /// </summary>
    private static bool IsSameWindow(WindowPlacementWindow before, WindowPlacementWindow refreshed, WindowPlacementApplicationIdentity identity, IWindowPlacementIdentityFileSystem? fileSystem)
    {
        return before.Handle == refreshed.Handle && before.ProcessId == refreshed.ProcessId && (identity.Kind != WindowPlacementIdentityKind.PackagedAumid ? identity.Matches(before.ExecutablePath, before.ApplicationUserModelId, fileSystem) && identity.Matches(refreshed.ExecutablePath, refreshed.ApplicationUserModelId, fileSystem) : string.Equals(WindowPlacementIdentity.NormalizeAumid(before.ApplicationUserModelId), WindowPlacementIdentity.NormalizeAumid(refreshed.ApplicationUserModelId), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A validated entry that had no window and asked to be launched. It carries the display and
    /// work area that were checked during validation.
    /// </summary>
    private sealed record LaunchTarget(WindowPlacement Placement, WindowPlacementApplicationIdentity Identity, string DisplayId, string DisplayPath, WindowPlacementRect WorkArea)
    {
        public string LaunchExecutablePath => this.Identity.ExecutablePath.Length > 0 ? this.Identity.ExecutablePath : this.Placement.ExecutablePath;
    }

    /// <summary>
    /// One launch shared by every reservation for the same key. Count is the number of outstanding
    /// reservations, and AttemptId tells successive attempts for the same key apart.
    /// </summary>
    private sealed class LaunchAttempt
    {
        public LaunchAttempt(string key, Guid attemptId, DateTimeOffset maximumCompletionUtc, int count)
        {
            this.Key = key;
            this.AttemptId = attemptId;
            this.MaximumCompletionUtc = maximumCompletionUtc;
            this.Count = count;
        }

        public string Key { get; }

        public Guid AttemptId { get; }

        public DateTimeOffset MaximumCompletionUtc { get; }

        public int Count { get; set; }
    }

    /// <summary>
    /// IsNew is true only for the reservation that created the attempt, and only that caller
    /// launches the application.
    /// </summary>
    private sealed record LaunchReservation(LaunchAttempt Attempt, bool IsNew);

    /// <summary>
    /// Polling state for one launch target, used within a single LaunchAndWaitAsync call.
    /// </summary>
    private sealed class LaunchWaiter
    {
        public LaunchWaiter(LaunchTarget target, DateTimeOffset completionDeadline)
        {
            this.Target = target;
            this.CompletionDeadline = completionDeadline;
        }

        public LaunchTarget Target { get; }

        public DateTimeOffset CompletionDeadline { get; }

        /// <summary>
        /// The single window seen on the previous poll, or null after a poll that found zero or
        /// several windows.
        /// </summary>
        public WindowPlacementWindow? PreviousCandidate { get; set; }

        /// <summary>
        /// The windows from the latest poll, included in the timeout diagnostic.
        /// </summary>
        public IReadOnlyList<WindowPlacementWindow> Candidates { get; set; } = Array.Empty<WindowPlacementWindow>();

        public bool HadMultipleCandidates { get; set; }
    }

    /// <summary>
    /// An entry with exactly one selected window. During placement, its handle, process id and work
    /// area must all be unchanged.
    /// </summary>
    private sealed record ReadyTarget(WindowPlacement Placement, WindowPlacementApplicationIdentity Identity, WindowPlacementWindow SelectedWindow, IReadOnlyList<WindowPlacementWindow> Candidates, string DisplayId, string DisplayPath, WindowPlacementRect WorkArea)
    {
        public string LaunchExecutablePath => this.Identity.ExecutablePath.Length > 0 ? this.Identity.ExecutablePath : this.Placement.ExecutablePath;
    }

    /// <summary>
    /// Tells the caller whether the launch phase finished normally or ended because the plan went
    /// stale or admission was refused.
    /// </summary>
    private enum LaunchOutcome
    {
        Completed = 0,
        Stale = 1,
    }
}
