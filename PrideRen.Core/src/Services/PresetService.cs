/*
 * Applies a preset to a set of monitors in fixed stages and returns one result for each setting
 * that was attempted or reported. ApplyAsync resolves the preset against the monitor snapshots
 * once, then runs each assignment kind in turn. Before any device call it checks the snapshot, so
 * a missing, unsupported or already-current setting becomes an Unavailable, Unsupported or Skipped
 * result instead. Brightness, continuous VCP and saturation can also run as stepped transitions,
 * which RunTransitionsAsync schedules on a simulated clock through the injected delay function.
 * The resolution pass decides how refresh entries are validated, skipped or dropped, and the
 * overall status reflects whether all, some or none of the collected results succeeded.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Applies a named preset in a fixed order: power-on, input, brightness, continuous VCPs,
/// other VCPs, scale, resolution, refresh, HDR, saturation, software gamma, primary display, then
/// power-off.
/// Individual monitor failures never stop remaining valid work.
/// </summary>
public sealed partial class PresetService
{
    /// <summary>
    /// Caps how many values BuildTransitionSteps produces. For example, 20 to 80 covers a distance
    /// of 60, so it becomes 10 steps of 6 rather than 60 steps of 1.
    /// </summary>
    private const int MaxTransitionSteps = 10;

    /// <summary>
    /// A single resolver shared by every instance; ApplyAsync calls Resolve once per application,
    /// and every later stage reads only that result.
    /// </summary>
    private static readonly PresetKeyResolver resolver = new();

    private readonly IMonitorControlService controlService;
    private readonly IMonitorDiscoveryService discoveryService;
    /// <summary>
    /// The optional services below may be null. When a stage needs one that is null, it records an
    /// Unsupported result instead of failing the whole preset.
    /// </summary>
    private readonly IPrimaryDisplayService? primaryDisplayService;
    private readonly IDisplayScaleService? displayScaleService;
    private readonly IDisplayRefreshRateService? refreshRateService;
    private readonly IDisplayResolutionService? resolutionService;
    private readonly IHdrService? hdrService;
    private readonly IGpuColorProvider? gpuColorProvider;
    private readonly ISoftwareGammaProvider? softwareGammaProvider;
    /// <summary>
    /// Every wait goes through this function, both the pause between operations and the waits for
    /// transition steps. It defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;

    public PresetService(
        IMonitorControlService controlService,
        IMonitorDiscoveryService discoveryService,
        IPrimaryDisplayService? primaryDisplayService = null,
        IDisplayScaleService? displayScaleService = null,
        IDisplayRefreshRateService? refreshRateService = null,
        IDisplayResolutionService? resolutionService = null,
        IHdrService? hdrService = null,
        IGpuColorProvider? gpuColorProvider = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        ISoftwareGammaProvider? softwareGammaProvider = null)
    {
        this.controlService = controlService;
        this.discoveryService = discoveryService;
        this.primaryDisplayService = primaryDisplayService;
        this.displayScaleService = displayScaleService;
        this.refreshRateService = refreshRateService;
        this.resolutionService = resolutionService;
        this.hdrService = hdrService;
        this.gpuColorProvider = gpuColorProvider;
        this.softwareGammaProvider = softwareGammaProvider;
        // With no delay function supplied, real Task.Delay waits are used, and the token is
        // honoured while waiting.
        this.delayAsync = delayAsync ?? ((duration, token) => Task.Delay(duration, token));
    }

    /// <summary>
    /// Detects the current monitors and applies the preset to them.
    /// </summary>
    public async Task<PresetApplicationResult> ApplyAsync(Preset preset, int delayMilliseconds, CancellationToken cancellationToken = default)
    {
        // Takes a fresh monitor snapshot, then delegates to the overload that works on that exact
        // list.
        var monitors = await discoveryService.DetectAsync(cancellationToken);
        return await ApplyAsync(preset, monitors, delayMilliseconds, cancellationToken);
    }

    /// <summary>
    /// Service-path overload with the authoritative monitor snapshot already supplied.
    /// Resolution and mutation happen serially in preset order, with the approved
    /// delay after attempted monitor operations.
    /// </summary>
    public async Task<PresetApplicationResult> ApplyAsync(
        Preset preset,
        IReadOnlyList<MonitorSnapshot> availableMonitors,
        int delayMilliseconds,
        CancellationToken cancellationToken = default)
    {
        // The lookup is case-insensitive, so "MON-1" and "mon-1" count as one key. ToDictionary
        // throws on such a duplicate before anything is applied.
        var snapshots = availableMonitors.ToDictionary(
            monitor => monitor.Identity.StableId,
            StringComparer.OrdinalIgnoreCase);
        var operationResults = new List<MonitorOperationResult>();
        var inputResults = new List<PresetInputApplicationResult>();
        // The resolution carries, per assignment kind, entries that are either resolved writes or
        // issues. Issues are reported as results in the pass for their kind.
        var resolution = resolver.Resolve(preset, availableMonitors);
        // Power-on pass. The filter keeps entries whose desired value is true, falling back to
        // PowerOn when there is no write, so monitors are switched on before any other setting.
        // The negated filter at the end selects the power-off entries. Because the filter runs
        // before the issue check, each issue is reported in whichever pass its entry selects.
        foreach (var monitorPower in EnumerateAssignments<MonitorPowerAssignment>(
            resolution,
            operationResults,
            static (assignment, write) => write is not null ? ReadTypedWriteValue<bool>(write) : assignment.PowerOn,
            default))
        {
            // Cancellation is checked before each device call, so a cancelled application stops
            // between monitors rather than partway through a write.
            cancellationToken.ThrowIfCancellationRequested();
            // Power writes go straight to the control service, with no snapshot lookup or
            // already-current check.
            operationResults.Add(await controlService.SetPowerAsync(
                monitorPower.MonitorId,
                ReadTypedWriteValue<bool>(monitorPower.Write),
                cancellationToken));
            // The configured pause follows every power write, whatever its outcome.
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // Input entries are checked against the snapshot in this order: the monitor is gone, the
        // input is not settable, the input is already current, and only then a real write.
        foreach (var input in EnumerateAssignments<InputAssignment>(resolution, operationResults, null, default))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var desiredInput = ReadTypedWriteValue<byte>(input.Write);
            MonitorOperationResult result;
            // Input is Unsupported only when the capability flag is off and the desired code is
            // also absent from InputSources. Either one alone is enough to attempt the write.
            if (!snapshots.TryGetValue(input.MonitorId, out var snapshot))
                result = new MonitorOperationResult(input.MonitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply.");
            else if (!snapshot.Capabilities.SupportsInputSource &&
                     !snapshot.Capabilities.InputSources.Any(source => source.Code == desiredInput))
                result = new MonitorOperationResult(
                    input.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    "Monitor does not expose a settable input source.");
            else if (snapshot.CurrentInput == desiredInput)
                result = new MonitorOperationResult(input.MonitorId, MonitorOperationStatus.Skipped, "Input source is already current.");
            else
                result = await controlService.SetInputAsync(input.MonitorId, desiredInput, cancellationToken);
            // Each input outcome goes to both lists. InputResults also keeps the requested code,
            // so callers see what was asked for even when it was skipped or unsupported.
            operationResults.Add(result);
            inputResults.Add(new PresetInputApplicationResult(input.MonitorId, desiredInput, result));
            // The pause follows every input entry, including skipped or unsupported ones that made
            // no device call.
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // Brightness runs before the other picture settings and either writes instantly or runs as
        // stepped transitions.
        await ApplyBrightnessAssignmentsAsync(
            resolution,
            snapshots,
            operationResults,
            delayMilliseconds,
            cancellationToken);

        await ApplyVcpContinuousAssignmentsAsync(
            resolution,
            snapshots,
            operationResults,
            delayMilliseconds,
            cancellationToken);

        // Enumerating the discrete entries reports their resolution issues. This pass gets the
        // real token, so a suppressed entry with an issue can throw on cancellation while it is
        // being reported.
        foreach (var discrete in EnumerateAssignments<VcpDiscreteAssignment>(resolution, operationResults, null, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Legacy VCP writes use requireContinuous false, so non-continuous features are accepted
        // and a feature with no current value is still written. VcpCode is expected to be present
        // on these writes.
        foreach (var legacy in EnumerateAssignments<LegacyVcpAssignment>(resolution, operationResults, null, default))
        {
            cancellationToken.ThrowIfCancellationRequested();
            operationResults.Add(await SetFeatureAsync(
                legacy.MonitorId,
                legacy.Write.Key.VcpCode!.Value,
                ReadTypedWriteValue<uint>(legacy.Write),
                snapshots,
                requireContinuous: false,
                cancellationToken));
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // Scale checks run in this order: the monitor is gone, the percentage is unavailable, it
        // is already current, the service is missing, and only then SetScaleAsync.
        foreach (var scale in EnumerateAssignments<ScaleAssignment>(resolution, operationResults, null, default))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var requestedScale = ReadTypedWriteValue<uint>(scale.Write);
            if (!snapshots.TryGetValue(scale.MonitorId, out var snapshot))
            {
                operationResults.Add(new MonitorOperationResult(
                    scale.MonitorId,
                    MonitorOperationStatus.Unavailable,
                    "Monitor disappeared before scale apply."));
            }
            else if (snapshot.DisplayScale is null ||
                     !snapshot.DisplayScale.AvailablePercentages.Contains(requestedScale))
            {
                // Covers both a display with no scale information and a percentage missing from
                // AvailablePercentages.
                operationResults.Add(new MonitorOperationResult(
                    scale.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    $"Scale percentage {requestedScale} is not available for this display."));
            }
            else if (snapshot.DisplayScale.CurrentPercentage == requestedScale)
            {
                operationResults.Add(new MonitorOperationResult(
                    scale.MonitorId,
                    MonitorOperationStatus.Skipped,
                    $"Scale percentage {requestedScale} is already current."));
            }
            else if (displayScaleService is null)
            {
                // The service check comes after the current-value check, so an already-current
                // scale is reported Skipped even with no scale service.
                operationResults.Add(new MonitorOperationResult(
                    scale.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    "Display scale service is not configured."));
            }
            else
            {
                operationResults.Add(await displayScaleService.SetScaleAsync(
                    snapshot,
                    requestedScale,
                    cancellationToken));
            }

            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // ToArray drives EnumerateAssignments now, so resolution and refresh issue results are
        // recorded here, before any resolution write result.
        var resolutionAssignments = EnumerateAssignments<ResolutionAssignment>(resolution, operationResults, null, default)
            .ToArray();
        var refreshAssignments = EnumerateAssignments<RefreshAssignment>(resolution, operationResults, null, default)
            .ToArray();
        // Keeps the last refresh target per monitor. The resolution loop reads it only to see
        // whether a monitor with a failed resolution also has a refresh entry.
        var refreshTargetsByMonitor = refreshAssignments
            .GroupBy(assignment => assignment.MonitorId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => ReadTypedWriteValue<double>(group.Last().Write),
                StringComparer.OrdinalIgnoreCase);

        // Monitors whose combined pixel and refresh mode is rejected get one Unsupported result
        // here. Both of their resolution and refresh entries are then passed over.
        var rejectedCombinedModes = PresetDisplayModeValidation.FindRejectedCombinedModes(
            resolution,
            snapshots);
        var rejectedCombinedModeMonitorIds = rejectedCombinedModes.Keys.ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (monitorId, reason) in rejectedCombinedModes)
            operationResults.Add(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                reason));
        // Per monitor, the resolution that refresh rates are validated against. It starts as the
        // snapshot's current resolution and is replaced after a successful resolution apply.
        // Monitors without resolution data are absent, so their refresh entries become
        // Unsupported.
        var resolutionCapableSourcesByMonitorId = snapshots.Values
            .Where(static monitor => monitor.Resolution is not null)
            .ToDictionary(
                static monitor => monitor.Identity.StableId,
                static monitor => monitor.Resolution!.Current,
                StringComparer.OrdinalIgnoreCase);
        // Monitors whose resolution actually changed (Status Success). Their refresh entry is
        // written even when the snapshot's old refresh rate already matches.
        var refreshMonitorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Monitors whose refresh entries are dropped without any result of their own. The set is
        // seeded with the rejected combined modes and grows when a resolution write fails for a
        // monitor that has a refresh target.
        var combinedModeRefreshMonitorIds = new HashSet<string>(
            rejectedCombinedModeMonitorIds,
            StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in resolutionAssignments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skips without a pause, because the rejection result has already been recorded.
            if (rejectedCombinedModeMonitorIds.Contains(assignment.MonitorId))
                continue;
            // The desired value must be a ScreenResolution. Contains and == then compare it with
            // the snapshot's available and current resolutions.
            var desired = ReadTypedWriteValue<ScreenResolution>(assignment.Write);
            MonitorOperationResult result;
            if (!snapshots.TryGetValue(assignment.MonitorId, out var snapshot))
            {
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Unavailable,
                    "Monitor disappeared before resolution apply.");
            }
            else if (snapshot.Resolution is null || !snapshot.Resolution.AvailableResolutions.Contains(desired))
            {
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    $"Resolution {desired.Width}x{desired.Height} is not available for this display.");
            }
            else if (snapshot.Resolution.Current == desired)
            {
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Skipped,
                    $"Resolution {desired.Width}x{desired.Height} is already current.");
            }
            else if (resolutionService is null)
            {
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    "Display resolution service is not configured.");
            }
            else
            {
                // The service gets the snapshot and the width and height, not the ScreenResolution
                // value itself.
                result = await resolutionService.SetResolutionAsync(
                    snapshot,
                    desired.Width,
                    desired.Height,
                    cancellationToken);
            }

            operationResults.Add(result);
            // On IsSuccess the desired resolution becomes the refresh validation target. Only a
            // result with Status Success also forces the refresh write.
            if (result.IsSuccess)
            {
                resolutionCapableSourcesByMonitorId[assignment.MonitorId] = desired;
                if (result.Status == MonitorOperationStatus.Success)
                    refreshMonitorIds.Add(assignment.MonitorId);
            }
            else if (refreshTargetsByMonitor.ContainsKey(assignment.MonitorId))
            {
                // The resolution failure already stands for this monitor's mode, so its refresh
                // entry is passed over below.
                combinedModeRefreshMonitorIds.Add(assignment.MonitorId);
            }

            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        foreach (var assignment in refreshAssignments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (combinedModeRefreshMonitorIds.Contains(assignment.MonitorId))
            {
                // Windows owns one atomic mode per logical output. A rejected pixel+refresh
                // combination was already reported via resolution, so this second independent
                // attempt could never establish the requested refresh.
                continue;
            }

            var desiredRefreshHz = ReadTypedWriteValue<double>(assignment.Write);
            // The refresh rate is rounded to whole hertz for messages and for the current-value
            // comparison; the service receives the unrounded value. Math.Round rounds halves to
            // even: 59.94 gives 60, and 60.5 gives 60.
            var desiredWholeHz = (int)Math.Round(desiredRefreshHz);
            MonitorOperationResult result;
            if (!snapshots.TryGetValue(assignment.MonitorId, out var snapshot))
            {
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Unavailable,
                    "Monitor disappeared before refresh apply.");
            }
            else if (!resolutionCapableSourcesByMonitorId.TryGetValue(assignment.MonitorId, out var targetResolution) ||
                     !PresetDisplayModeValidation.SupportsRefreshRate(
                         snapshot,
                         targetResolution,
                         desiredRefreshHz))
            {
                // Unsupported when the monitor has no resolution entry or validation rejects the
                // rate at the target resolution. After a resolution change, the new resolution is
                // the one checked.
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    $"Refresh rate {desiredWholeHz} Hz is not available for this display.");
            }
            else if (!refreshMonitorIds.Contains(assignment.MonitorId) &&
                     snapshot.RefreshRates is not null &&
                     (int)Math.Round(snapshot.RefreshRates.CurrentHertz) == desiredWholeHz)
            {
                // Skipped only when the resolution was not just changed and both rates round to
                // the same whole number. For example, current 59.94 Hz and desired 60 Hz both
                // round to 60, so no write is made.
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Skipped,
                    $"Refresh rate {desiredWholeHz} Hz is already current.");
            }
            else if (refreshRateService is null)
            {
                result = new MonitorOperationResult(
                    assignment.MonitorId,
                    MonitorOperationStatus.Unsupported,
                    "Display refresh-rate service is not configured.");
            }
            else
            {
                // The service receives the exact desired rate, so fractional rates such as 59.94
                // pass through unrounded.
                result = await refreshRateService.SetRefreshRateAsync(
                    snapshot,
                    desiredRefreshHz,
                    cancellationToken);
            }

            // Recorded even when the write fails. Later passes still run, because no stage depends
            // on a refresh outcome.
            operationResults.Add(result);
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        foreach (var hdr in EnumerateAssignments<HdrAssignment>(resolution, operationResults, null, default))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ApplyHdrAsync probes the live HDR state itself rather than relying on the snapshot.
            operationResults.Add(await ApplyHdrAsync(hdr, snapshots, cancellationToken));
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // Saturation runs after HDR. Like brightness, it is applied either instantly or as stepped
        // transitions.
        await ApplySaturationAssignmentsAsync(
            resolution,
            snapshots,
            operationResults,
            delayMilliseconds,
            cancellationToken);

        // Software gamma has no already-current check. Once the monitor and provider are present,
        // the factor is always sent.
        foreach (var gamma in EnumerateAssignments<GammaAssignment>(resolution, operationResults, null, default))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The checks run in order: monitor missing, provider missing, then the write of the
            // desired factor read as a double.
            operationResults.Add(!snapshots.TryGetValue(gamma.MonitorId, out var snapshot)
                ? new MonitorOperationResult(gamma.MonitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before software gamma apply.")
                : softwareGammaProvider is null
                    ? new MonitorOperationResult(gamma.MonitorId, MonitorOperationStatus.Unsupported, "Software gamma provider is not configured.")
                    : await softwareGammaProvider.SetFactorAsync(snapshot, ReadTypedWriteValue<double>(gamma.Write), true, cancellationToken));
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // Stays null unless a primary write was attempted or skipped. Issue results for the
        // primary display are added to the operation list but never assigned here.
        MonitorOperationResult? primaryDisplayResult = null;
        // An issue with no assignment under the empty-primary marker id is a resolution-level
        // problem. It takes precedence and no primary write is attempted.
        var primaryIssue = resolution.Issues.FirstOrDefault(issue =>
            issue.Assignment is null && issue.MonitorId == PresetKeyResolver.EmptyPrimaryDisplayMonitorId);
        if (primaryIssue is not null)
            operationResults.Add(CreateOperationResult(primaryIssue));
        else
        {
            // At most one primary-display entry is expected; SingleOrDefault throws if the
            // resolution holds more than one.
            var primary = resolution.EntriesFor<PrimaryDisplayAssignment>().SingleOrDefault();
            if (primary is not null)
            {
                if (primary.Issue is not null)
                {
                    operationResults.Add(CreateOperationResult(primary.Issue));
                }
                else
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The write's value is the id of the monitor to make primary, which is used
                    // for the lookup and for every result below.
                    var targetMonitorId = ReadTypedWriteValue<string>(primary.Write!);
                    if (!snapshots.TryGetValue(targetMonitorId, out var targetSnapshot))
                    {
                        operationResults.Add(new MonitorOperationResult(
                            targetMonitorId,
                            MonitorOperationStatus.Unavailable,
                            "Monitor disappeared before primary apply."));
                    }
                    else if (targetSnapshot.IsPrimary)
                    {
                        operationResults.Add(new MonitorOperationResult(
                            targetMonitorId,
                            MonitorOperationStatus.Skipped,
                            "Display is already primary."));
                    }
                    else if (primaryDisplayService is null)
                    {
                        operationResults.Add(new MonitorOperationResult(
                            targetMonitorId,
                            MonitorOperationStatus.Unsupported,
                            "Primary display service is not configured."));
                    }
                    else
                    {
                        // The service gets the whole monitor list alongside the target snapshot.
                        // No pause follows the primary change.
                        operationResults.Add(await primaryDisplayService.SetPrimaryAsync(
                            targetSnapshot,
                            availableMonitors,
                            cancellationToken));
                    }

                    // Every branch above added exactly one result, so the last element is the
                    // primary outcome.
                    primaryDisplayResult = operationResults[^1];
                }
            }
        }

        // Power-off pass, run after all other settings. The filter is the exact negation of the
        // power-on filter, so each power entry is handled in exactly one of the two passes.
        foreach (var monitorPower in EnumerateAssignments<MonitorPowerAssignment>(
            resolution,
            operationResults,
            static (assignment, write) => write is not null ? !ReadTypedWriteValue<bool>(write) : !assignment.PowerOn,
            default))
        {
            cancellationToken.ThrowIfCancellationRequested();
            operationResults.Add(await controlService.SetPowerAsync(
                monitorPower.MonitorId,
                ReadTypedWriteValue<bool>(monitorPower.Write),
                cancellationToken));
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
        }

        // An application with no results counts as Success. For example, two succeeded results and
        // one that did not succeed give PartialSuccess, and none succeeding gives Failed.
        var status = operationResults.Count == 0 || operationResults.All(static result => result.IsSuccess)
            ? PresetApplicationStatus.Success
            : operationResults.Any(static result => result.IsSuccess)
                ? PresetApplicationStatus.PartialSuccess
                : PresetApplicationStatus.Failed;
        return new PresetApplicationResult(preset.Id, status, operationResults)
        {
            InputResults = inputResults,
            PrimaryDisplayResult = primaryDisplayResult
        };
    }

    /// <summary>
    /// Applies brightness assignments instantly when every one is instant; otherwise runs them
    /// as stepped transitions.
    /// </summary>
    private async Task ApplyBrightnessAssignmentsAsync(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        ICollection<MonitorOperationResult> operationResults,
        int delayMilliseconds,
        CancellationToken cancellationToken)
    {
        // The entries include issue entries. When any entry has a non-instant transition, the
        // whole set goes through RunTransitionsAsync, including its instant entries.
        var entries = resolution.EntriesFor<BrightnessAssignment>().ToArray();
        if (entries.Length == 0)
            return;
        if (entries.All(static entry =>
                ((BrightnessAssignment)entry.Assignment!).Transition == PresetTransition.Instant))
        {
            // All instant: each entry is applied in resolution order with the normal pause, and
            // issues are reported inline.
            foreach (var brightness in EnumerateAssignments<BrightnessAssignment>(resolution, operationResults, null, default))
            {
                cancellationToken.ThrowIfCancellationRequested();
                operationResults.Add(await ApplyBrightnessAsync(brightness, snapshots, cancellationToken));
                await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
            }

            return;
        }

        // Transition results come back in slot order, so issue results and channel results stay in
        // resolution order.
        foreach (var result in await RunTransitionsAsync(
            BuildBrightnessSlots(resolution, snapshots),
            delayMilliseconds,
            cancellationToken))
        {
            operationResults.Add(result);
        }
    }

    /// <summary>
    /// Applies continuous VCP assignments instantly when every one is instant; otherwise runs them
    /// as stepped transitions.
    /// </summary>
    private async Task ApplyVcpContinuousAssignmentsAsync(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        ICollection<MonitorOperationResult> operationResults,
        int delayMilliseconds,
        CancellationToken cancellationToken)
    {
        // Same choice as for brightness: one non-instant continuous VCP entry sends the whole set
        // through the transition scheduler.
        var entries = resolution.EntriesFor<VcpContinuousAssignment>().ToArray();
        if (entries.Length == 0)
            return;
        if (entries.All(static entry =>
                ((VcpContinuousAssignment)entry.Assignment!).Transition == PresetTransition.Instant))
        {
            foreach (var continuous in EnumerateAssignments<VcpContinuousAssignment>(resolution, operationResults, null, default))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // requireContinuous true means a non-continuous feature or one with no reported
                // value is rejected as Unsupported.
                operationResults.Add(await SetFeatureAsync(
                    continuous.MonitorId,
                    continuous.Write.Key.VcpCode!.Value,
                    ReadTypedWriteValue<uint>(continuous.Write),
                    snapshots,
                    requireContinuous: true,
                    cancellationToken));
                await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
            }

            return;
        }

        foreach (var result in await RunTransitionsAsync(
            BuildContinuousVcpSlots(resolution, snapshots),
            delayMilliseconds,
            cancellationToken))
        {
            operationResults.Add(result);
        }
    }

    /// <summary>
    /// Applies saturation assignments instantly when every one is instant; otherwise runs them
    /// as stepped transitions.
    /// </summary>
    private async Task ApplySaturationAssignmentsAsync(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        ICollection<MonitorOperationResult> operationResults,
        int delayMilliseconds,
        CancellationToken cancellationToken)
    {
        // Same instant-or-transition choice, applied to saturation entries.
        var entries = resolution.EntriesFor<SaturationAssignment>().ToArray();
        if (entries.Length == 0)
            return;
        if (entries.All(static entry =>
                ((SaturationAssignment)entry.Assignment!).Transition == PresetTransition.Instant))
        {
            foreach (var saturation in EnumerateAssignments<SaturationAssignment>(resolution, operationResults, null, default))
            {
                cancellationToken.ThrowIfCancellationRequested();
                operationResults.Add(await ApplySaturationAsync(saturation, snapshots, cancellationToken));
                await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);
            }

            return;
        }

        foreach (var result in await RunTransitionsAsync(
            BuildSaturationSlots(resolution, snapshots),
            delayMilliseconds,
            cancellationToken))
        {
            operationResults.Add(result);
        }
    }

    /// <summary>
    /// Turns each brightness entry into a slot numbered 0..n-1 in resolution order. An issue entry
    /// becomes a slot with a finished result, and a resolved entry becomes a channel. Channels
    /// keyed "brightness:" plus the monitor id share a group, so brightness entries for one monitor
    /// run one after another.
    /// </summary>
    private IReadOnlyList<TransitionSlot> BuildBrightnessSlots(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots)
    {
        var slots = new List<TransitionSlot>();
        foreach (var entry in resolution.EntriesFor<BrightnessAssignment>())
        {
            if (entry.Issue is not null)
            {
                // Using slots.Count as the order keeps the slot numbers dense and in resolution
                // order, and that order is used to sort the results.
                slots.Add(new TransitionSlot(slots.Count, null, CreateOperationResult(entry.Issue)));
                continue;
            }

            var assignment = (BrightnessAssignment)entry.Assignment!;
            var write = entry.Write!;
            var monitorId = write.MonitorId;
            var target = ReadTypedWriteValue<uint>(write);
            // The channel takes a probe, a per-step writer, a direct target writer and an instant
            // writer. Only the instant writer checks brightness support against the snapshot again
            // before writing.
            var channel = new TransitionChannel(
                slots.Count,
                "brightness:" + monitorId,
                monitorId,
                target,
                assignment.Transition,
                _ => ProbeBrightnessAsync(monitorId, target, snapshots),
                (value, token) => controlService.SetBrightnessAsync(monitorId, value, token),
                token => controlService.SetBrightnessAsync(monitorId, target, token),
                token => WriteBrightnessAsync(monitorId, target, snapshots, token));
            slots.Add(new TransitionSlot(channel.Order, channel, null));
        }

        return slots;
    }

    /// <summary>
    /// Like the brightness slots, but the group key includes the VCP code as two hex digits. For
    /// example, code 0x10 on monitor "A" gives "vcp:A:10", so different codes on one monitor fall
    /// in separate groups and can interleave.
    /// </summary>
    private IReadOnlyList<TransitionSlot> BuildContinuousVcpSlots(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots)
    {
        var slots = new List<TransitionSlot>();
        foreach (var entry in resolution.EntriesFor<VcpContinuousAssignment>())
        {
            if (entry.Issue is not null)
            {
                slots.Add(new TransitionSlot(slots.Count, null, CreateOperationResult(entry.Issue)));
                continue;
            }

            var assignment = (VcpContinuousAssignment)entry.Assignment!;
            var write = entry.Write!;
            var monitorId = write.MonitorId;
            var vcpCode = write.Key.VcpCode!.Value;
            var target = ReadTypedWriteValue<uint>(write);
            var channel = new TransitionChannel(
                slots.Count,
                $"vcp:{monitorId}:{vcpCode:X2}",
                monitorId,
                target,
                assignment.Transition,
                _ => ProbeFeatureAsync(monitorId, vcpCode, target, snapshots),
                (value, token) => controlService.SetFeatureAsync(monitorId, vcpCode, value, token),
                token => controlService.SetFeatureAsync(monitorId, vcpCode, target, token),
                token => WriteContinuousFeatureAsync(monitorId, vcpCode, target, snapshots, token));
            slots.Add(new TransitionSlot(channel.Order, channel, null));
        }

        return slots;
    }

    /// <summary>
    /// Unlike brightness and VCP, a monitor missing from the snapshots is resolved here into a
    /// finished Unavailable slot, so every channel holds a real snapshot.
    /// </summary>
    private IReadOnlyList<TransitionSlot> BuildSaturationSlots(
        PresetResolutionResult resolution,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots)
    {
        var slots = new List<TransitionSlot>();
        foreach (var entry in resolution.EntriesFor<SaturationAssignment>())
        {
            if (entry.Issue is not null)
            {
                slots.Add(new TransitionSlot(slots.Count, null, CreateOperationResult(entry.Issue)));
                continue;
            }

            var assignment = (SaturationAssignment)entry.Assignment!;
            var write = entry.Write!;
            var monitorId = write.MonitorId;
            var target = ReadTypedWriteValue<uint>(write);
            if (!snapshots.TryGetValue(monitorId, out var snapshot))
            {
                slots.Add(new TransitionSlot(
                    slots.Count,
                    null,
                    new MonitorOperationResult(
                        monitorId,
                        MonitorOperationStatus.Unavailable,
                        "Monitor disappeared before saturation apply.")));
                continue;
            }

            // The step and target writers use the provider without a null check.
            // ProbeSaturationAsync reports Unsupported when the provider is null, and the instant
            // writer checks for null itself.
            var channel = new TransitionChannel(
                slots.Count,
                "saturation:" + monitorId,
                monitorId,
                target,
                assignment.Transition,
                token => ProbeSaturationAsync(snapshot, target, token),
                (value, token) => gpuColorProvider!.SetSaturationAsync(snapshot, value, token),
                token => gpuColorProvider!.SetSaturationAsync(snapshot, target, token),
                token => gpuColorProvider is not null
                    ? gpuColorProvider.SetSaturationAsync(snapshot, target, token)
                    : Task.FromResult(new MonitorOperationResult(
                        monitorId,
                        MonitorOperationStatus.Unsupported,
                        "GPU color service is not configured.")));
            slots.Add(new TransitionSlot(channel.Order, channel, null));
        }

        return slots;
    }

    /// <summary>
    /// Runs the stepped transitions of all channels on one shared clock. Channels that share a
    /// group run one after another; each write waits for its due time and for the delay since
    /// the previous write. Results are returned in slot order.
    /// </summary>
    private async Task<IReadOnlyList<MonitorOperationResult>> RunTransitionsAsync(
        IReadOnlyList<TransitionSlot> slots,
        int delayMilliseconds,
        CancellationToken cancellationToken)
    {
        // Only slots with channels are scheduled. Slots with pre-set issue results wait for the
        // final ordering.
        var channels = slots
            .Where(static slot => slot.Channel is not null)
            .Select(static slot => slot.Channel!)
            .ToArray();
        // Channels with the same key, compared case-insensitively, form one group ordered by slot
        // order. Groups are ordered by their first channel, which also decides ties in due time
        // later.
        var groups = channels
            .GroupBy(static channel => channel.GroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(static group => new TransitionGroup(group.OrderBy(static channel => channel.Order).ToArray()))
            .OrderBy(static group => group.Channels[0].Order)
            .ToArray();
        // nowSeconds is a simulated clock starting at zero that moves only by the computed waits.
        // lastWriteSeconds starts at negative infinity so the first write has no spacing limit.
        var pending = new List<TransitionStep>();
        var nowSeconds = 0d;
        var lastWriteSeconds = double.NegativeInfinity;
        // Each group is handed to ScheduleNextAsync at time zero together with the shared pending
        // list.
        foreach (var group in groups)
            await ScheduleNextAsync(group, pending, nowSeconds, cancellationToken);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Picks the earliest due step. Ties go to the lower channel order, then the lower step
            // index, so equal due times run in a fixed order.
            var step = pending
                .OrderBy(static candidate => candidate.DueSeconds)
                .ThenBy(static candidate => candidate.Channel.Order)
                .ThenBy(static candidate => candidate.StepIndex)
                .First();
            pending.Remove(step);
            // For example, with a 200 ms delay, a last write at 1.0 s and a step due at 1.1 s, the
            // earliest allowed write is 1.2 s, so the write happens at 1.2 s.
            var earliestWriteSeconds = lastWriteSeconds + delayMilliseconds / 1000d;
            // Taking the larger value with nowSeconds keeps the clock from moving backwards when a
            // step fell due in the past.
            var writeSeconds = Math.Max(step.DueSeconds, Math.Max(nowSeconds, earliestWriteSeconds));
            var waitSeconds = writeSeconds - nowSeconds;
            // A wait is made only when the write time is ahead of the clock. Overdue steps are
            // written at once.
            if (waitSeconds > 0d)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await delayAsync(TimeSpan.FromSeconds(waitSeconds), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The clock moves to the planned write time. Time spent inside the write call itself
            // is not added, so later due times are measured from the schedule, not from wall time.
            nowSeconds = writeSeconds;
            lastWriteSeconds = writeSeconds;
            MonitorOperationResult result;
            // A step uses the instant writer, the target writer or the per-step writer for its
            // value, depending on its flags.
            if (step.WriteInstant)
                result = await step.Channel.WriteInstantAsync(cancellationToken);
            else if (step.WriteTarget)
                result = await step.Channel.WriteTargetAsync(cancellationToken);
            else
                result = await step.Channel.WriteStepAsync(step.Value, cancellationToken);

            var stepGroup = step.Group;
            // While writes return Success and values remain, the next step is queued with the same
            // start and duration, so its due time follows from its index. Any other status,
            // Skipped included, ends the channel at that result.
            if (result.Status == MonitorOperationStatus.Success && step.StepIndex + 1 < step.Values.Count)
            {
                pending.Add(new TransitionStep(
                    stepGroup,
                    step.Channel,
                    step.Values,
                    step.StepIndex + 1,
                    step.StartSeconds,
                    false,
                    false,
                    step.Duration));
                continue;
            }

            // The channel is finished. Its result is stored, and the group records when it
            // finished, whether it failed and, on success, the target reached. ScheduleNextAsync
            // is then called for the group.
            step.Channel.Result = result;
            stepGroup.Current = null;
            stepGroup.NextIndex++;
            stepGroup.HasPrevious = true;
            stepGroup.PreviousCompletedSeconds = nowSeconds;
            stepGroup.PreviousFailed = result.Status != MonitorOperationStatus.Success;
            stepGroup.PreviousSucceeded = !stepGroup.PreviousFailed;
            stepGroup.PreviousValue = stepGroup.PreviousSucceeded ? step.Channel.Target : null;
            await ScheduleNextAsync(stepGroup, pending, nowSeconds, cancellationToken);
        }

        // One extra pause follows the whole transition batch, matching the pause that comes after
        // each instant write.
        if (channels.Length > 0)
            await DelayBetweenMonitorOperationsAsync(delayMilliseconds, cancellationToken);

        // Every slot must carry either its pre-set issue result or a channel result. A channel
        // left without one throws instead of being silently dropped.
        return slots
            .OrderBy(static slot => slot.Order)
            .Select(static slot => slot.Result
                ?? slot.Channel?.Result
                ?? throw new InvalidOperationException("Transition channel finished without a result."))
            .ToArray();
    }

    /// <summary>
    /// Intermediate values from <paramref name="from"/> to <paramref name="to"/>, at most
    /// <see cref="MaxTransitionSteps"/> of them, ending exactly at the target.
    /// </summary>
    internal static IReadOnlyList<uint> BuildTransitionSteps(uint from, uint to)
    {
        // Equal endpoints give no steps. Otherwise the step count is the smaller of 10 and the
        // distance. For example, 50 to 53 gives 51, 52, 53; 20 to 80 gives 26, 32, ..., 80; and 80
        // to 20 gives 74, 68, ..., 20.
        if (from == to)
            return Array.Empty<uint>();

        // The subtraction is done in long so that a target below the start does not wrap around as
        // uint.
        var distance = Math.Abs((long)to - from);
        var stepCount = (int)Math.Min(MaxTransitionSteps, distance);
        var steps = new List<uint>(stepCount);
        for (var step = 1; step <= stepCount; step++)
        {
            var fraction = (double)step / stepCount;
            // Each value is the linear point at step/stepCount, rounded half away from zero and
            // clamped to 0..100.
            var value = (uint)Math.Clamp(
                Math.Round(from + ((double)to - from) * fraction, MidpointRounding.AwayFromZero),
                0d,
                100d);
            // Consecutive equal values, which clamping at 0 or 100 can produce, collapse into one
            // write.
            if (steps.Count == 0 || steps[^1] != value)
                steps.Add(value);
        }

        if (steps.Count == 0)
            return Array.Empty<uint>();
        // The last value is forced to the exact target even when clamping moved it, so a
        // transition always ends on the requested value.
        if (steps[^1] != to)
            steps[^1] = to;
        return steps;
    }

    /// <summary>
    /// Maps a transition to its total time: Instant is zero, and the others are 2, 5 or 10 seconds.
    /// Any other enum value throws.
    /// </summary>
    internal static TimeSpan GetTransitionDuration(PresetTransition transition) =>
        transition switch
        {
            PresetTransition.Instant => TimeSpan.Zero,
            PresetTransition.Seconds2 => TimeSpan.FromSeconds(2),
            PresetTransition.Seconds5 => TimeSpan.FromSeconds(5),
            PresetTransition.Seconds10 => TimeSpan.FromSeconds(10),
            _ => throw new ArgumentOutOfRangeException(nameof(transition), transition, "Unknown preset transition.")
        };

    /// <summary>
    /// A probe has three outcomes: failed (no current value, with a result), started (current
    /// value, no result) or skipped (the target as current value, with a Skipped result). A
    /// snapshot with no brightness reading is Unsupported here, unlike in the instant path.
    /// </summary>
    private Task<TransitionProbe> ProbeBrightnessAsync(
        string monitorId,
        uint target,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots)
    {
        if (!snapshots.TryGetValue(monitorId, out var snapshot))
            return ProbeFailed(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply."));

        if (!snapshot.Capabilities.SupportsBrightness || snapshot.Brightness is not { } current)
            return ProbeFailed(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, "Monitor does not support brightness control."));

        if (current != target)
            return ProbeStarted(current);

        return ProbeSkipped(
            target,
            new MonitorOperationResult(monitorId, MonitorOperationStatus.Skipped, $"Brightness {target} is already current."));
    }

    /// <summary>
    /// Applies the same checks as WriteContinuousFeatureAsync, then compares the reported
    /// percentage with the target to choose between started and skipped.
    /// </summary>
    private Task<TransitionProbe> ProbeFeatureAsync(
        string monitorId,
        byte vcpCode,
        uint target,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots)
    {
        if (!snapshots.TryGetValue(monitorId, out var snapshot))
            return ProbeFailed(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply."));

        var feature = snapshot.Capabilities.AdjustableFeatures.FirstOrDefault(candidate => candidate.Code == vcpCode);
        if (feature is null)
            return ProbeFailed(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} is not exposed by this monitor."));

        if (feature.Kind != FeatureKind.Continuous)
            return ProbeFailed(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} is not a continuous control."));

        if (feature.Percentage is not { } current)
            return ProbeFailed(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} does not report a current value."));

        if (current != target)
            return ProbeStarted(current);

        return ProbeSkipped(
            target,
            new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Skipped,
                $"VCP 0x{vcpCode:X2} value {target} is already current."));
    }

    /// <summary>
    /// The only probe that queries live state. The provider's capability probe supplies the current
    /// percentage instead of the snapshot.
    /// </summary>
    private async Task<TransitionProbe> ProbeSaturationAsync(
        MonitorSnapshot snapshot,
        uint target,
        CancellationToken cancellationToken)
    {
        if (gpuColorProvider is null)
            return new TransitionProbe(
                null,
                new MonitorOperationResult(
                    snapshot.Identity.StableId,
                    MonitorOperationStatus.Unsupported,
                    "GPU color service is not configured."));

        var capability = await gpuColorProvider.ProbeAsync(snapshot, cancellationToken);
        if (!capability.IsSupported || capability.Percentage is not { } current)
            return new TransitionProbe(
                null,
                new MonitorOperationResult(
                    snapshot.Identity.StableId,
                    MonitorOperationStatus.Unsupported,
                    "Saturation is not supported for this display."));

        return current != target
            ? new TransitionProbe(current, null)
            : new TransitionProbe(
                target,
                new MonitorOperationResult(
                    snapshot.Identity.StableId,
                    MonitorOperationStatus.Skipped,
                    $"Saturation {target} is already current."));
    }

    /// <summary>
    /// Started: the current value is known and no result is set yet, so the transition proceeds
    /// from it.
    /// </summary>
    private static Task<TransitionProbe> ProbeStarted(uint currentValue) =>
        Task.FromResult(new TransitionProbe(currentValue, null));

    /// <summary>
    /// Skipped: the result is already final, and the current value equals the target.
    /// </summary>
    private static Task<TransitionProbe> ProbeSkipped(uint currentValue, MonitorOperationResult result) =>
        Task.FromResult(new TransitionProbe(currentValue, result));

    /// <summary>
    /// Failed: no current value, only the result to report.
    /// </summary>
    private static Task<TransitionProbe> ProbeFailed(MonitorOperationResult result) =>
        Task.FromResult(new TransitionProbe(null, result));

    /// <summary>
    /// Instant brightness. When the snapshot has no brightness reading, the nullable comparison is
    /// false, so the write is attempted rather than skipped.
    /// </summary>
    private async Task<MonitorOperationResult> ApplyBrightnessAsync(
        ResolvedAssignment<BrightnessAssignment> brightness,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        if (!snapshots.TryGetValue(brightness.MonitorId, out var snapshot))
            return new MonitorOperationResult(brightness.MonitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply.");

        if (!snapshot.Capabilities.SupportsBrightness)
            return new MonitorOperationResult(brightness.MonitorId, MonitorOperationStatus.Unsupported, "Monitor does not support brightness control.");

        var target = ReadTypedWriteValue<uint>(brightness.Write);
        if (snapshot.Brightness == target)
            return new MonitorOperationResult(
                brightness.MonitorId,
                MonitorOperationStatus.Skipped,
                $"Brightness {target} is already current.");

        return await controlService.SetBrightnessAsync(brightness.MonitorId, target, cancellationToken);
    }

    /// <summary>
    /// Used as a channel's instant writer. It checks again that the monitor exists and supports
    /// brightness, but never skips on the current value.
    /// </summary>
    private Task<MonitorOperationResult> WriteBrightnessAsync(
        string monitorId,
        uint value,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        if (!snapshots.TryGetValue(monitorId, out var snapshot))
            return Task.FromResult(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply."));

        if (!snapshot.Capabilities.SupportsBrightness)
            return Task.FromResult(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, "Monitor does not support brightness control."));

        return controlService.SetBrightnessAsync(monitorId, value, cancellationToken);
    }

    /// <summary>
    /// Shared by the legacy pass (requireContinuous false) and instant continuous writes (true). In
    /// the legacy case a missing current value never equals the requested value, so the write goes
    /// ahead.
    /// </summary>
    private async Task<MonitorOperationResult> SetFeatureAsync(
        string monitorId,
        byte vcpCode,
        uint value,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        bool requireContinuous,
        CancellationToken cancellationToken)
    {
        if (!snapshots.TryGetValue(monitorId, out var snapshot))
            return new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply.");

        var feature = snapshot.Capabilities.AdjustableFeatures.FirstOrDefault(candidate => candidate.Code == vcpCode);
        if (feature is null)
            return new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} is not exposed by this monitor.");

        if (requireContinuous && feature.Kind != FeatureKind.Continuous)
            return new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} is not a continuous control.");

        var current = feature.Percentage;
        if (requireContinuous && !current.HasValue)
            return new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} does not report a current value.");

        if (current == value)
            return new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Skipped,
                $"VCP 0x{vcpCode:X2} value {value} is already current.");

        return await controlService.SetFeatureAsync(monitorId, vcpCode, value, cancellationToken);
    }

    /// <summary>
    /// Same checks as the continuous form of SetFeatureAsync, without the already-current skip,
    /// because a transition writes its target regardless.
    /// </summary>
    private Task<MonitorOperationResult> WriteContinuousFeatureAsync(
        string monitorId,
        byte vcpCode,
        uint value,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        if (!snapshots.TryGetValue(monitorId, out var snapshot))
            return Task.FromResult(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before apply."));

        var feature = snapshot.Capabilities.AdjustableFeatures.FirstOrDefault(candidate => candidate.Code == vcpCode);
        if (feature is null)
            return Task.FromResult(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} is not exposed by this monitor."));

        if (feature.Kind != FeatureKind.Continuous)
            return Task.FromResult(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} is not a continuous control."));

        if (!feature.Percentage.HasValue)
            return Task.FromResult(new MonitorOperationResult(
                monitorId,
                MonitorOperationStatus.Unsupported,
                $"VCP 0x{vcpCode:X2} does not report a current value."));

        return controlService.SetFeatureAsync(monitorId, vcpCode, value, cancellationToken);
    }

    /// <summary>
    /// Checks in order: snapshot, service, probed support, then force-disabled state.
    /// Force-disabled blocks only enabling, so a request to disable HDR still reaches the
    /// current-state check.
    /// </summary>
    private async Task<MonitorOperationResult> ApplyHdrAsync(
        ResolvedAssignment<HdrAssignment> hdr,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        if (!snapshots.TryGetValue(hdr.MonitorId, out var snapshot))
            return new MonitorOperationResult(hdr.MonitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before HDR apply.");

        if (hdrService is null)
            return new MonitorOperationResult(hdr.MonitorId, MonitorOperationStatus.Unsupported, "HDR service is not configured.");

        var enable = ReadTypedWriteValue<bool>(hdr.Write);
        var state = await hdrService.ProbeAsync(snapshot, cancellationToken);
        if (!state.IsSupported)
            return new MonitorOperationResult(hdr.MonitorId, MonitorOperationStatus.Unsupported, "HDR is not supported for this display.");

        if (state.IsForceDisabled && enable)
            return new MonitorOperationResult(hdr.MonitorId, MonitorOperationStatus.Unsupported, "HDR is disabled for this display.");

        if (state.IsEnabled == enable)
            return new MonitorOperationResult(
                hdr.MonitorId,
                MonitorOperationStatus.Skipped,
                enable ? "HDR is already enabled." : "HDR is already disabled.");

        return await hdrService.SetHdrEnabledAsync(snapshot, enable, cancellationToken);
    }

    /// <summary>
    /// Instant saturation. It probes the provider for the live percentage, and a display with no
    /// percentage is treated as unsupported.
    /// </summary>
    private async Task<MonitorOperationResult> ApplySaturationAsync(
        ResolvedAssignment<SaturationAssignment> saturation,
        IReadOnlyDictionary<string, MonitorSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        if (!snapshots.TryGetValue(saturation.MonitorId, out var snapshot))
            return new MonitorOperationResult(saturation.MonitorId, MonitorOperationStatus.Unavailable, "Monitor disappeared before saturation apply.");

        if (gpuColorProvider is null)
            return new MonitorOperationResult(saturation.MonitorId, MonitorOperationStatus.Unsupported, "GPU color service is not configured.");

        var capability = await gpuColorProvider.ProbeAsync(snapshot, cancellationToken);
        if (!capability.IsSupported || !capability.Percentage.HasValue)
            return new MonitorOperationResult(saturation.MonitorId, MonitorOperationStatus.Unsupported, "Saturation is not supported for this display.");

        var target = ReadTypedWriteValue<uint>(saturation.Write);
        if (capability.Percentage == target)
            return new MonitorOperationResult(
                saturation.MonitorId,
                MonitorOperationStatus.Skipped,
                $"Saturation {target} is already current.");

        return await gpuColorProvider.SetSaturationAsync(snapshot, target, cancellationToken);
    }

    /// <summary>
    /// Resolved entries of one assignment type that pass the filter. Entries with an issue are
    /// reported into <paramref name="operationResults"/> instead of being returned.
    /// </summary>
    private static IEnumerable<ResolvedAssignment<T>> EnumerateAssignments<T>(
        PresetResolutionResult resolution,
        ICollection<MonitorOperationResult> operationResults,
        Func<T, ResolvedPresetWrite?, bool>? filter,
        CancellationToken cancellationToken)
        where T : PresetAssignment
    {
        // A lazy iterator: each issue result is added only as enumeration reaches its entry. The
        // filter runs before the issue check, so an issue entry the filter excludes reports
        // nothing in that pass.
        foreach (var entry in resolution.EntriesFor<T>())
        {
            // The assignment is cast before the issue check, because the filter reads it even for
            // entries that carry an issue.
            var assignment = (T)entry.Assignment!;
            if (filter is not null && !filter(assignment, entry.Write))
                continue;

            if (entry.Issue is not null)
            {
                // Only suppressed entries observe cancellation here. Most callers pass default,
                // so for them this check never throws.
                if (entry.IsSuppressed)
                    cancellationToken.ThrowIfCancellationRequested();
                operationResults.Add(CreateOperationResult(entry.Issue));
                continue;
            }

            // The monitor id comes from the write, not from the assignment.
            yield return new ResolvedAssignment<T>(entry.Write!.MonitorId, assignment, entry.Write);
        }
    }

    /// <summary>
    /// Reads a typed value from a resolved write.
    /// </summary>
    private static T ReadTypedWriteValue<T>(ResolvedPresetWrite write)
    {
        // The value must already be of type T once unboxed. For example, a boxed int 50 read as
        // uint fails the match and throws with the key and the type actually found.
        return write.DesiredValue is T typed
            ? typed
            : throw new InvalidOperationException(
                $"Resolved write {write.Key} does not carry a {typeof(T).Name} value (found {write.DesiredValue?.GetType().Name ?? "<null>"}).");
    }

    /// <summary>
    /// Copies the monitor id, status and message of a resolution issue into an operation result.
    /// </summary>
    private static MonitorOperationResult CreateOperationResult(PresetResolutionIssue issue) =>
        new(issue.MonitorId, issue.Status, issue.Message);

    /// <summary>Delay between consecutive attempted monitor operations; none when not positive.</summary>
    private async Task DelayBetweenMonitorOperationsAsync(int delayMilliseconds, CancellationToken cancellationToken)
    {
        // Zero or negative delays skip the wait entirely, without going through the injected delay
        // function.
        if (delayMilliseconds <= 0)
            return;

        await delayAsync(TimeSpan.FromMilliseconds(delayMilliseconds), cancellationToken);
    }

    /// <summary>
    /// A resolved write paired with its assignment and the monitor it targets.
    /// </summary>
    private sealed record ResolvedAssignment<T>(string MonitorId, T Assignment, ResolvedPresetWrite Write)
        where T : PresetAssignment;

    /// <summary>
    /// A slot holds either a channel, which gets its result later, or a result already fixed. Order
    /// is its position among the entries.
    /// </summary>
    private sealed record TransitionSlot(int Order, TransitionChannel? Channel, MonitorOperationResult? Result);

    /// <summary>
    /// A null CurrentValue means the probe failed. A non-null Result means the channel finishes
    /// without stepping.
    /// </summary>
    private sealed record TransitionProbe(uint? CurrentValue, MonitorOperationResult? Result);

    /// <summary>
    /// One transition target on one monitor. It carries the delegates RunTransitionsAsync calls for
    /// writes, and its Result is set when its last step completes.
    /// </summary>
    private sealed class TransitionChannel(
        int order,
        string groupKey,
        string monitorId,
        uint target,
        PresetTransition transition,
        Func<CancellationToken, Task<TransitionProbe>> probeAsync,
        Func<uint, CancellationToken, Task<MonitorOperationResult>> writeStepAsync,
        Func<CancellationToken, Task<MonitorOperationResult>> writeTargetAsync,
        Func<CancellationToken, Task<MonitorOperationResult>> writeInstantAsync)
    {
        public int Order { get; } = order;

        public string GroupKey { get; } = groupKey;

        public string MonitorId { get; } = monitorId;

        public uint Target { get; } = target;

        public PresetTransition Transition { get; } = transition;

        public Func<CancellationToken, Task<TransitionProbe>> ProbeAsync { get; } = probeAsync;

        public Func<uint, CancellationToken, Task<MonitorOperationResult>> WriteStepAsync { get; } = writeStepAsync;

        public Func<CancellationToken, Task<MonitorOperationResult>> WriteTargetAsync { get; } = writeTargetAsync;

        public Func<CancellationToken, Task<MonitorOperationResult>> WriteInstantAsync { get; } = writeInstantAsync;

        /// <summary>
        /// Stays null until RunTransitionsAsync finishes the channel. A null at the end makes the
        /// final ordering throw.
        /// </summary>
        public MonitorOperationResult? Result { get; set; }
    }

    /// <summary>
    /// Mutable state shared by the channels with one group key, updated each time a channel in the
    /// group finishes.
    /// </summary>
    private sealed class TransitionGroup(IReadOnlyList<TransitionChannel> channels)
    {
        public IReadOnlyList<TransitionChannel> Channels { get; } = channels;

        /// <summary>
        /// Index into Channels of the next channel to start, advanced as each channel finishes.
        /// </summary>
        public int NextIndex { get; set; }

        public bool HasPrevious { get; set; }

        public bool PreviousFailed { get; set; }

        public bool PreviousSucceeded { get; set; }

        /// <summary>
        /// The target of the last finished channel when it succeeded, otherwise null.
        /// </summary>
        public uint? PreviousValue { get; set; }

        /// <summary>
        /// Clock time, in seconds, at which the last channel finished.
        /// </summary>
        public double PreviousCompletedSeconds { get; set; }

        public TransitionChannel? Current { get; set; }
    }

    /// <summary>
    /// One pending write. StartSeconds and Duration are fixed for a channel, and StepIndex selects
    /// the value and due time.
    /// </summary>
    private sealed record TransitionStep(
        TransitionGroup Group,
        TransitionChannel Channel,
        IReadOnlyList<uint> Values,
        int StepIndex,
        double StartSeconds,
        bool WriteInstant,
        bool WriteTarget,
        TimeSpan Duration)
    {
        /// <summary>
        /// Due times are spaced evenly over the duration and end at start plus duration. For
        /// example, with start 0, 2 s and 10 values, index 0 is due at 0.2 s and index 9 at 2.0 s.
        /// A zero duration makes every step due at the start.
        /// </summary>
        public double DueSeconds => StartSeconds + Duration.TotalSeconds * (StepIndex + 1) / Values.Count;

        /// <summary>
        /// The value written by the per-step writer for this index.
        /// </summary>
        public uint Value => Values[StepIndex];
    }
}
