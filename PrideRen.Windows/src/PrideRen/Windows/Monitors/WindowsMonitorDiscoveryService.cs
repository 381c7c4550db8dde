/*
 * Finds every display the system reports, turns each into one or more probe targets, and reads
 * each target's current state into a MonitorSnapshot. DetectCoreAsync walks the GDI displays from
 * EnumerateDisplays, sends built-in panels to the firmware brightness service and external ones
 * through the DDC operation coordinator, and runs all probes at once. Three maps are each swapped
 * whole through Volatile: the latest snapshots, the route keys seen last pass, and the last
 * complete snapshot per route. The last two feed the next pass, deciding between matching and full
 * refresh and giving a fallback when a probe fails. PrimeCache can seed them from persisted state
 * before the first pass.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using App.Displays;
using App.Strings;
using Brightness.Backends;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Windows.Monitors;

// Detects GDI displays, enumerates their physical DDC/CI monitors, and
// returns one snapshot per monitor (read in parallel).
public sealed partial class WindowsMonitorDiscoveryService : IMonitorDiscoveryService
{
    /// <summary>
    /// Each snapshot map and the route set below is only ever replaced whole through
    /// Volatile.Write, never changed in place, so a reader holding an old reference sees a
    /// consistent set.
    /// </summary>
    private ILocalLog m_log;
    private DdcOperationCoordinator m_coordinator;
    private AppSettings m_settings;

    // MCCS feature codes: luminance (brightness) and input source.
    private const byte RfVcpBrightness = 0x10;
    /// <summary>
    /// The other constants bound how many transient built-in panel read failures may reuse old
    /// brightness, and the per-probe timeouts passed to the coordinator.
    /// </summary>
    private const byte RfVcpInputSource = 0x60;
    private const int MaxTransientInternalReadRetries = 3;
    private static readonly TimeSpan ModeAwareDetectionCoolDown = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MatchingDetectionCoolDown = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keyed by Identity.StableId and holds every snapshot from the last pass, including
    /// unavailable and transient ones.
    /// </summary>
    private IReadOnlyDictionary<string, MonitorSnapshot> m_latestSnapshotByStableId;
    /// <summary>
    /// Keys built by Pending ("route|index") for every target seen last pass; ResolveDetectionMode
    /// compares it with the current pass.
    /// </summary>
    private IReadOnlySet<string> m_latestDetectedRoutes;
    /// <summary>
    /// Despite the name, this map is keyed by Pending route keys, not stable IDs, and holds only
    /// snapshots that passed IsReusableSnapshot.
    /// </summary>
    private IReadOnlyDictionary<string, MonitorSnapshot> m_lastCompleteSnapshotByStableId;
    private readonly IInternalDisplayBrightnessService m_internalBrightness;
    /// <summary>
    /// Counts consecutive transient unsupported reads per built-in panel stable ID; an entry is
    /// removed on a supported read or a non-transient failure.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> m_unsupportedInternalReadCounts;

    public WindowsMonitorDiscoveryService(ILocalLog log, DdcOperationCoordinator coordinator, AppSettings settings, IInternalDisplayBrightnessService? internalBrightness = null)
    {
        m_log = log;
        m_coordinator = coordinator;
        m_settings = settings;
        m_latestSnapshotByStableId = new Dictionary<string, MonitorSnapshot>(StringComparer.OrdinalIgnoreCase);
        m_latestDetectedRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        m_lastCompleteSnapshotByStableId = new Dictionary<string, MonitorSnapshot>(StringComparer.OrdinalIgnoreCase);
        // With no service injected, a WindowsMonitorBrightnessService is built over the same log.
        m_internalBrightness = internalBrightness ?? new WindowsMonitorBrightnessService(m_log);
        m_unsupportedInternalReadCounts = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    public Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(CancellationToken cancellationToken = default)
        => DetectAsync(MonitorDetectionMode.MatchingSinglePass, cancellationToken);

    /// <summary>
    /// Task.Run moves the whole scan, including the blocking native enumeration, off the caller's
    /// thread.
    /// </summary>
    public Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(MonitorDetectionMode mode, CancellationToken cancellationToken = default)
        => Task.Run(() => DetectCoreAsync(mode, cancellationToken), cancellationToken);

    /// <summary>
    /// Seeds all three maps from persisted snapshots so the first real pass can use matching mode
    /// and reuse capabilities. ToDictionary throws if two snapshots share a StableId. In the
    /// complete map, the last snapshot for a repeated route key wins.
    /// </summary>
    public void PrimeCache(IReadOnlyList<MonitorSnapshot> snapshots)
    {
        Volatile.Write(ref m_latestSnapshotByStableId,
            snapshots.ToDictionary(static snapshot => snapshot.Identity.StableId, StringComparer.OrdinalIgnoreCase));

        // Seeding the route set matters: if the displays found next pass differ from these
        // persisted routes, ResolveDetectionMode promotes that pass to a full refresh.
        Volatile.Write(ref m_latestDetectedRoutes,
            new HashSet<string>(snapshots.Select(static snapshot => Pending(snapshot.RouteKey, snapshot.PhysicalIndex)), StringComparer.OrdinalIgnoreCase));
        var completeSnapshots = snapshots
            .Where(static snapshot => IsReusableSnapshot(snapshot))
            .GroupBy(static snapshot => Pending(snapshot.RouteKey, snapshot.PhysicalIndex), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.Last(), StringComparer.OrdinalIgnoreCase);
        Volatile.Write(ref m_lastCompleteSnapshotByStableId, completeSnapshots);

        m_log.Information(nameof(WindowsMonitorDiscoveryService), $"Primed the monitor source-of-truth cache with {completeSnapshots.Count} provisional complete ready monitor(s) from {snapshots.Count} persisted starting state(s).");
    }

    /// <summary>
    /// Scans the values of the latest pass instead of indexing by key; the match is
    /// case-insensitive and returns false when the ID was not in that pass.
    /// </summary>
    internal bool TryGetCachedSnapshot(string stableId, out MonitorSnapshot snapshot)
    {
        snapshot = Volatile.Read(ref m_latestSnapshotByStableId).Values
            .FirstOrDefault(monitor => string.Equals(monitor.Identity.StableId, stableId, StringComparison.OrdinalIgnoreCase));
        return snapshot is not null;
    }

    /// <summary>
    /// Copies the values into a new array, so callers never see a later replacement of the map.
    /// </summary>
    internal IReadOnlyList<MonitorSnapshot> GetCachedSnapshots()
        => Volatile.Read(ref m_lastCompleteSnapshotByStableId).Values.ToArray();

    /// <summary>
    /// A full refresh gets 15 seconds per probe and a matching pass 5 seconds.
    /// </summary>
    internal static TimeSpan GetProbeTimeout(MonitorDetectionMode mode)
        => mode == MonitorDetectionMode.FullRefresh ? ModeAwareDetectionCoolDown : MatchingDetectionCoolDown;

    /// <summary>
    /// Lists each GDI display with its handle, device name, bounds and primary flag. Bit 0x1 of
    /// MONITORINFOEX.dwFlags is the Win32 primary-monitor flag. Displays whose GetMonitorInfo call
    /// fails are skipped silently.
    /// </summary>
    internal static IReadOnlyList<(nint Handle, string DeviceName, DisplayBounds Bounds, bool IsPrimary)> EnumerateDisplays()
    {
        var displays = new List<(nint Handle, string DeviceName, DisplayBounds Bounds, bool IsPrimary)>();
        NativeDisplayApi.MonitorEnumProc callback = (nint monitor, nint hdc, ref IntQuad rect, nint data) =>
        {
            var info = new MonitorInfoEx
            {
                Size = (uint)Marshal.SizeOf<MonitorInfoEx>(),
                DeviceName = string.Empty
            };
            if (NativeDisplayApi.GetMonitorInfo(monitor, ref info))
            {
                displays.Add((monitor, info.DeviceName,
                    new DisplayBounds(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom),
                    (info.Flags & 1u) != 0u));
            }
            // Returning true keeps EnumDisplayMonitors calling back for the remaining displays.
            return true;
        };
        if (!NativeDisplayApi.EnumDisplayMonitors(0, 0, callback, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error(), StringDecoder.DecodedString253());
        // Keeps the delegate reachable until the native enumeration has returned, so the collector
        // cannot free it while native code still holds the callback pointer.
        GC.KeepAlive(callback);
        return displays;
    }

    // Runs on the MTA thread pool (see DetectAsync).
    private async Task<IReadOnlyList<MonitorSnapshot>> DetectCoreAsync(MonitorDetectionMode modeRequested, CancellationToken cancellationToken)
    {
        var totalStart = Stopwatch.GetTimestamp();
        // Maps GDI device names to display route details; a device missing from this map gets a
        // null route, and every later use of the route is null-tolerant.
        var gdiRoutes = MonitorCatalog.GetMonitorsByName();
        var previousSucceededRoutes = Volatile.Read(ref m_latestDetectedRoutes);
        var previousByRoute = Volatile.Read(ref m_lastCompleteSnapshotByStableId);
        var matchingCount = 0;
        var fullCount = 0;
        var currentSucceededRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var physicals = new List<MonitorTarget>();
        var pending = new List<MonitorSnapshot>();
        // Builds the target list and the current route set before any probing, because the
        // detection mode depends on the complete set.
        foreach (var device in EnumerateDisplays())
        {
            cancellationToken.ThrowIfCancellationRequested();
            gdiRoutes.TryGetValue(device.DeviceName, out var route);
            // A route reporting GetIsInternalPanel() is the built-in panel. It is always
            // probed as one target at index 0 through the firmware brightness service and is never
            // asked for DDC/CI physical monitors.
            if (route?.GetIsInternalPanel() == true)
            {
                currentSucceededRoutes.Add(Pending(device.DeviceName, 0));
                physicals.Add(new MonitorTarget(device.Handle, device.DeviceName, route, 0, device.Bounds, device.IsPrimary, true));
                continue;
            }
            // A display with no physical monitors, or where the count query fails, gets an
            // unavailable snapshot straight away and is never probed, though its route still
            // counts for mode resolution.
            if (!NativeDisplayApi.GetNumberOfPhysicalMonitorsFromHMONITOR(device.Handle, out var count) || count == 0)
            {
                currentSucceededRoutes.Add(Pending(device.DeviceName, 0));
                pending.Add(UnavailableSnapshot(device.DeviceName, route, StringDecoder.DecodedString386(), 0, device.Bounds, device.IsPrimary));
                continue;
            }
            // A display with several physical monitors yields one target per index, e.g. a count
            // of 2 gives route keys "X|0" and "X|1".
            for (var physicalIndex = 0; physicalIndex < count; physicalIndex++)
            {
                currentSucceededRoutes.Add(Pending(device.DeviceName, physicalIndex));
                physicals.Add(new MonitorTarget(device.Handle, device.DeviceName, route, physicalIndex, device.Bounds, device.IsPrimary, false));
            }
        }
        // Example: last pass saw {A|0, B|0} and this pass sees only {A|0}, so a requested matching
        // pass becomes a full refresh.
        var mode = ResolveDetectionMode(modeRequested, previousSucceededRoutes, currentSucceededRoutes);
        if (modeRequested == MonitorDetectionMode.MatchingSinglePass && mode == MonitorDetectionMode.FullRefresh)
            m_log.Information(nameof(WindowsMonitorDiscoveryService), StringDecoder.DecodedString387());

        // Every target is probed at once. The counters use Interlocked because the lambdas run in
        // parallel.
        var results = await WhenStrictlyConcurrentAsync(physicals, async entry =>
        {
            // Looks up the last complete snapshot for the same route and index; with none,
            // ResolveProbeMode forces a full read for this target.
            var cached = previousByRoute.GetValueOrDefault(Pending(entry.DeviceName, entry.PhysicalIndex));
            var routeMode = ResolveProbeMode(mode, cached);
            if (routeMode == MonitorDetectionMode.MatchingSinglePass)
                Interlocked.Increment(ref matchingCount);
            else
                Interlocked.Increment(ref fullCount);
            try
            {
                // Built-in panels skip the DDC coordinator and its timeout, running on the thread
                // pool with the same cancellation token.
                if (entry.IsInternal)
                    return new DetectionResult(await Task.Run(() => RefreshRoute(entry, routeMode, cached), cancellationToken));
                return new DetectionResult(await m_coordinator.RunAsync(
                    entry.DeviceName,
                    entry.PhysicalIndex,
                    routeMode == MonitorDetectionMode.MatchingSinglePass ? StringDecoder.DecodedString410() : StringDecoder.DecodedString409(),
                    () => RefreshRoute(entry, routeMode, cached),
                    GetProbeTimeout(routeMode),
                    cancellationToken));
            }
            catch (TimeoutException ex)
            {
                m_log.Error(nameof(WindowsMonitorDiscoveryService), $"Monitor '{entry.DeviceName}' physical #{entry.PhysicalIndex} stopped responding to generic DDC/CI. The app stopped waiting and left its last-known state unchanged to avoid repeated monitor firmware queries.", ex);
                return CreateTransientResult(entry, cached, StringDecoder.DecodedString414());
            }
            catch (DdcCommandException ex)
            {
                m_log.Information(nameof(WindowsMonitorDiscoveryService), $"Monitor '{entry.DeviceName}' physical #{entry.PhysicalIndex} was marked unavailable and was not queried.");
                return CreateTransientResult(entry, cached, ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                m_log.Error(nameof(WindowsMonitorDiscoveryService), $"Monitor '{entry.DeviceName}' physical #{entry.PhysicalIndex} could not be refreshed. Its last-known state was left unchanged to avoid repeated monitor firmware queries.", ex);
                return CreateTransientResult(entry, cached, ex.Message);
            }
        }, cancellationToken);

        // Merges the pre-built unavailable snapshots with the probe results. Insertion order does
        // not matter because of the sort that follows.
        var snapshots = new List<MonitorSnapshot>(pending);
        snapshots.AddRange(results.Select(static result => result.Snapshot));
        // Sorts left to right by horizontal centre, with snapshots without bounds last
        // (int.MaxValue), then by physical index among monitors sharing a display.
        var orderedSnapshots = snapshots
            .OrderBy(static monitor => monitor.Bounds?.HorizontalCenter ?? int.MaxValue)
            .ThenBy(static monitor => monitor.PhysicalIndex)
            .ToArray();
        // Publishes the latest snapshots and routes before rebuilding the complete map.
        // ToDictionary throws if two snapshots resolve to the same StableId.
        Volatile.Write(ref m_latestSnapshotByStableId, orderedSnapshots.ToDictionary(static monitor => monitor.Identity.StableId, StringComparer.OrdinalIgnoreCase));
        Volatile.Write(ref m_latestDetectedRoutes, currentSucceededRoutes);
        ReplaceCompleteSnapshotSource(orderedSnapshots, currentSucceededRoutes);

        var elapsed = Stopwatch.GetElapsedTime(totalStart);
        m_log.Information(nameof(WindowsMonitorDiscoveryService), $"Scanned DDC/CI in {elapsed.TotalMilliseconds:0}ms (matching={Volatile.Read(ref matchingCount)}, full={Volatile.Read(ref fullCount)}, total={orderedSnapshots.Length}).");
        return orderedSnapshots;
    }

    /// <summary>
    /// Builds the next complete map in two steps. First it keeps previous complete entries whose
    /// route was seen this pass and whose current snapshot is absent or identifies the same
    /// physical monitor. Then it overwrites them with this pass's non-transient, reusable
    /// snapshots. Example: A|0 timed out, so its transient snapshot is not stored and the old
    /// complete entry survives. B|0 vanished, so its entry is dropped.
    /// </summary>
    internal static IReadOnlyDictionary<string, MonitorSnapshot> MergeSnapshotsByRoute(
        IReadOnlyList<MonitorSnapshot> previousCompleteSnapshots,
        IReadOnlyList<MonitorSnapshot> orderedSnapshots,
        IReadOnlySet<string> currentSucceededRoutes)
    {
        var routeMap = orderedSnapshots
            .GroupBy(static snapshot => Pending(snapshot.RouteKey, snapshot.PhysicalIndex), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.Last(), StringComparer.OrdinalIgnoreCase);
        var merged = previousCompleteSnapshots
            .Where(snapshot => currentSucceededRoutes.Contains(Pending(snapshot.RouteKey, snapshot.PhysicalIndex)))
            .Where(snapshot => !routeMap.TryGetValue(Pending(snapshot.RouteKey, snapshot.PhysicalIndex), out var current)
                || MonitorIdentityBuilder.IsSamePhysicalMonitorForCapabilityReuse(snapshot.Identity, current.Identity))
            .GroupBy(snapshot => Pending(snapshot.RouteKey, snapshot.PhysicalIndex), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        foreach (var snapshot in orderedSnapshots.Where(static snapshot => !snapshot.IsTransientDiagnostic && IsReusableSnapshot(snapshot)))
            merged[Pending(snapshot.RouteKey, snapshot.PhysicalIndex)] = snapshot;
        return merged;
    }

    /// <summary>
    /// Reads the current complete map and replaces it with the merged one; both run on the
    /// detection path after the parallel probes have finished.
    /// </summary>
    private void ReplaceCompleteSnapshotSource(
        IReadOnlyList<MonitorSnapshot> orderedSnapshots,
        IReadOnlySet<string> currentSucceededRoutes)
    {
        var merged = MergeSnapshotsByRoute(
            Volatile.Read(ref m_lastCompleteSnapshotByStableId).Values.ToArray(),
            orderedSnapshots,
            currentSucceededRoutes);
        Volatile.Write(ref m_lastCompleteSnapshotByStableId, merged);
    }

    // A snapshot is reusable only when it came from a complete, successful hardware read.
    internal static bool IsReusableSnapshot(MonitorSnapshot snapshot)
    {
        if (snapshot.IsTransientDiagnostic)
            return false;
        if (!snapshot.IsInternalDisplay)
            return snapshot.Capabilities.SupportsDdcCi && !string.IsNullOrWhiteSpace(snapshot.Capabilities.RawCapabilities);
        return snapshot.BrightnessBackend == MonitorBrightnessBackend.Windows && snapshot.Capabilities.SupportsBrightness;
    }

    /// <summary>
    /// Builds the unavailable snapshot for the failed target, then lets MergeDiagnosticSnapshot
    /// prefer the cached readings if they belong to the same monitor.
    /// </summary>
    private static DetectionResult CreateTransientResult(
        MonitorTarget target,
        MonitorSnapshot? cached,
        string diagnostic)
    {
        var unavailable = UnavailableSnapshot(target.DeviceName, target.Route, diagnostic, target.PhysicalIndex, target.Bounds, target.IsPrimary);
        return new DetectionResult(MergeDiagnosticSnapshot(cached, unavailable, diagnostic));
    }

    /// <summary>
    /// When the cached snapshot is the same reusable monitor on the same route and index, its
    /// readings and capabilities are kept. Layout fields such as bounds, scale, refresh rates and
    /// modes come from the current snapshot, and the new diagnostic is attached. Either branch sets
    /// IsTransientDiagnostic, which keeps the result out of the complete map.
    /// </summary>
    internal static MonitorSnapshot MergeDiagnosticSnapshot(
        MonitorSnapshot? cached,
        MonitorSnapshot current,
        string diagnostic)
    {
        if (cached is not null && IsSameCachedMonitor(cached, current.Identity, current.RouteKey, current.PhysicalIndex))
        {
            return cached with
            {
                Capabilities = cached.Capabilities with { Diagnostic = diagnostic },
                RouteKey = current.RouteKey,
                PhysicalIndex = current.PhysicalIndex,
                Bounds = current.Bounds,
                RefreshRateHertz = current.RefreshRateHertz,
                IsPrimary = current.IsPrimary,
                DisplayScale = current.DisplayScale,
                RefreshRates = current.RefreshRates,
                Resolution = current.Resolution,
                DisplayModes = current.DisplayModes,
                IsTransientDiagnostic = true
            };
        }

        return current with
        {
            Capabilities = current.Capabilities with { Diagnostic = diagnostic },
            IsTransientDiagnostic = true
        };
    }

    /// <summary>
    /// Built-in panels go straight to the firmware read without opening a DDC/CI session.
    /// </summary>
    private MonitorSnapshot RefreshRoute(MonitorTarget target, MonitorDetectionMode mode, MonitorSnapshot? cached)
    {
        if (target.IsInternal)
        {
            var internalIdentity = CreateMonitorIdentity(target.DeviceName, target.Route, target.Route?.GetFriendlyName(), target.PhysicalIndex);
            return ReadInternalSnapshot(target, internalIdentity, cached);
        }

        // The physical monitor session is disposed when this method returns, after every feature
        // read below has used it.
        using var externalRoute = DisplayPathBuffer.Open(target.MonitorHandle, target.PhysicalIndex);

        var resolvedName = MonitorFriendlyNameResolver.Choose(
            target.Route?.GetFriendlyName(),
            externalRoute.Monitor.Description,
            target.Route?.GetVendor(),
            target.Route?.GetModel(),
            target.DeviceName);

        var identity = CreateMonitorIdentity(target.DeviceName, target.Route, resolvedName, target.PhysicalIndex);
        // A matching pass with a cached snapshot for the same physical monitor hands off to
        // RefreshWithCachedCapabilities with that snapshot, instead of reading the capability
        // string again.
        if (mode == MonitorDetectionMode.MatchingSinglePass && cached is not null && IsSameCachedMonitor(cached, identity, target))
            return RefreshWithCachedCapabilities(externalRoute, target, identity, cached);
        if (mode == MonitorDetectionMode.MatchingSinglePass)
            m_log.Information(nameof(WindowsMonitorDiscoveryService), $"Refreshing '{target.DeviceName}' physical #{target.PhysicalIndex} without mode-aware timeout because mode detection is off.");

        // Reached on full refreshes and on matching passes whose cache entry did not match; the
        // capability string and every advertised feature are read again.
        return ReadExternalSnapshot(externalRoute, target, identity);
    }

    /// <summary>
    /// Brightness is exposed as a feature only when the read is supported and returned a value;
    /// CreateBrightnessFeature fixes its maximum at 100.
    /// </summary>
    private MonitorSnapshot ReadInternalSnapshot(MonitorTarget target, MonitorIdentity identity, MonitorSnapshot? cached)
    {
        var state = m_internalBrightness.Read(identity.StableId, identity.DisplayPath);
        var backend = BrightnessBackendSelector.SelectBackend(true, state.IsSupported, false);
        MonitorFeature[] features = state.IsSupported && state.CurrentValue is uint current
            ? [CreateBrightnessFeature(current)]
            : Array.Empty<MonitorFeature>();
        var capabilities = new MonitorCapabilities(false, state.IsSupported, false, Array.Empty<InputSource>(), null, state.Diagnostic, false, false)
        {
            AdjustableFeatures = features
        };
        var snapshot = new MonitorSnapshot(
            identity, capabilities, state.CurrentValue, null, target.DeviceName, target.PhysicalIndex, target.Bounds,
            target.Route?.GetDiagonalInches(), false, ConnectorTechnology.Unknown, target.IsPrimary,
            target.Route?.DisplayScale, target.Route?.RefreshRates, target.Route?.Resolution,
            backend, true, target.Route?.DisplayModes, false);
        if (state.IsSupported)
        {
            m_unsupportedInternalReadCounts.TryRemove(identity.StableId, out _);
            return snapshot;
        }

        // Only transient failures increment the counter. For example, three consecutive transient
        // failures give attempts 1, 2 and 3, and all may reuse cached brightness. The fourth gives
        // 4, which exceeds the limit of 3, so the plain unsupported snapshot is returned.
        var attempts = state.Transient
            ? m_unsupportedInternalReadCounts.AddOrUpdate(identity.StableId, 1, static (_, count) => count + 1)
            : 0;
        if (!state.Transient)
            m_unsupportedInternalReadCounts.TryRemove(identity.StableId, out _);

        var reused = ReuseInternalBrightness(snapshot, cached, state.Transient, attempts, MaxTransientInternalReadRetries);
        if (reused is not null)
        {
            m_log.Information(StringDecoder.DecodedString241(), $"{StringDecoder.DecodedString255()}{identity.StableId}{StringDecoder.DecodedString256()}{attempts}{StringDecoder.DecodedString257()}{MaxTransientInternalReadRetries}{StringDecoder.DecodedString258()}");
            return reused;
        }
        return snapshot;
    }

    // Keeps the last good built-in panel brightness while a transient firmware read failure stays within its retry budget.
    internal static MonitorSnapshot? ReuseInternalBrightness(MonitorSnapshot current, MonitorSnapshot? cached, bool transient, int attempts, int maxAttempts)
    {
        if (!transient || attempts > maxAttempts)
            return null;
        if (cached is null || !cached.IsInternalDisplay || cached.BrightnessBackend != MonitorBrightnessBackend.Windows
            || !cached.Brightness.HasValue || !cached.Capabilities.SupportsBrightness)
            return null;
        if (!string.Equals(cached.Identity.StableId, current.Identity.StableId, StringComparison.OrdinalIgnoreCase))
            return null;

        var capabilities = cached.Capabilities with { Diagnostic = null };
        return current with
        {
            Capabilities = capabilities,
            Brightness = cached.Brightness,
            BrightnessBackend = MonitorBrightnessBackend.Windows,
            IsInternalDisplay = true
        };
    }

    /// <summary>
    /// Parses inputs and adjustable features from the capability string, reads each feature's
    /// value, then reads the input source separately. An exception from reading capabilities is not
    /// caught here and reaches the caller's catch blocks.
    /// </summary>
    private MonitorSnapshot ReadExternalSnapshot(DisplayPathBuffer externalRoute, MonitorTarget target, MonitorIdentity identity)
    {
        var capabilitiesText = TimeNative(target, StringDecoder.DecodedString259(), externalRoute.ReadCapabilities);
        var inputs = CapabilitiesParser.ParseInputSources(capabilitiesText);
        var inputResolution = MonitorInputSourceResolver.Resolve(target.Route?.GetVendor(), target.Route?.GetModel(), inputs);
        inputs = inputResolution.Inputs;
        var features = new List<MonitorFeature>();
        var advertised = CapabilitiesParser.ParseAdjustableFeatures(capabilitiesText).ToList();
        // Brightness is probed even when the capability string omits it, inserted first so it is
        // read before the other features.
        if (advertised.All(static feature => feature.Item1 != RfVcpBrightness))
            advertised.Insert(0, (RfVcpBrightness, "Brightness", FeatureKind.Continuous));

        foreach (var (code, name, kind) in advertised)
        {
            // Features whose read fails or reports a maximum of 0 are dropped, so the features
            // list holds only readable ones.
            if (TryReadFeature(externalRoute, target, code, out var value, out var maximum))
                features.Add(new MonitorFeature(code, name, kind, value, maximum));
        }

        var brightness = features.FirstOrDefault(static feature => feature.Code == RfVcpBrightness)?.Percentage;
        var supportsBrightness = brightness.HasValue;
        var inputValue = TryReadSetting(externalRoute, target, RfVcpInputSource, out var inputReadable);
        // Values above 255 cannot be an input code, so they leave currentInput null.
        byte? currentInput = inputValue is uint rawInput && rawInput <= 255u ? (byte)rawInput : null;
        // Fallback inputs are built only when parsing found none and the input source read did not
        // throw.
        var useFallbackInputs = inputs.Count == 0 & inputReadable;
        var effectiveInputs = useFallbackInputs ? CapabilitiesParser.CreateFallbackInputSources(currentInput) : inputs;
        var capabilities = new MonitorCapabilities(
            true,
            supportsBrightness,
            inputReadable || effectiveInputs.Count > 0,
            effectiveInputs,
            capabilitiesText,
            inputResolution.Diagnostic ?? (useFallbackInputs ? StringDecoder.DecodedString260() : null),
            useFallbackInputs,
            inputResolution.IsAuthoritativeOverride)
        {
            AdjustableFeatures = features
        };
        return new MonitorSnapshot(
            identity, capabilities, brightness, currentInput, target.DeviceName, target.PhysicalIndex, target.Bounds,
            target.Route?.GetDiagonalInches(), false, target.Route?.GetConnector() ?? ConnectorTechnology.Unknown, target.IsPrimary,
            target.Route?.DisplayScale, target.Route?.RefreshRates, target.Route?.Resolution,
            MonitorBrightnessBackend.DdcCi, false, target.Route?.DisplayModes, false);
    }

    /// <summary>
    /// Requires the cached snapshot to be reusable, on the same route key (case-insensitive) and
    /// physical index, and to pass the identity check for capability reuse.
    /// </summary>
    internal static bool IsSameCachedMonitor(MonitorSnapshot snapshot, MonitorIdentity identity, string routeKey, int physicalIndex)
        => IsReusableSnapshot(snapshot)
            && string.Equals(snapshot.RouteKey, routeKey, StringComparison.OrdinalIgnoreCase)
            && snapshot.PhysicalIndex == physicalIndex
            && MonitorIdentityBuilder.IsSamePhysicalMonitorForCapabilityReuse(snapshot.Identity, identity);

    internal static MonitorFeature CreateBrightnessFeature(uint currentBrightness)
        => new(RfVcpBrightness, "Brightness", FeatureKind.Continuous, currentBrightness, 100);

    /// <summary>
    /// With no existing feature, creates a brightness-named continuous feature; otherwise it only
    /// replaces the current and maximum values.
    /// </summary>
    internal static MonitorFeature WithFeatureValues(MonitorFeature? existing, byte feature, uint currentBrightness, uint maximumBrightness)
        => existing is null
            ? new MonitorFeature(feature, "Brightness", FeatureKind.Continuous, currentBrightness, maximumBrightness)
            : existing with { CurrentValue = currentBrightness, MaximumValue = maximumBrightness };

    // A changed set of display routes forces a full refresh; an unchanged or empty previous set keeps matching mode.
    internal static MonitorDetectionMode ResolveDetectionMode(MonitorDetectionMode requestedMode, IEnumerable<string> previousRoutes, IEnumerable<string> currentRoutes)
    {
        // An explicit full refresh always wins. A matching request is promoted only when a
        // previous route set exists and differs; the first pass without primed routes stays
        // matching.
        if (requestedMode == MonitorDetectionMode.FullRefresh) return MonitorDetectionMode.FullRefresh;
        var previous = previousRoutes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return previous.Count != 0 && !previous.SetEquals(currentRoutes) ? MonitorDetectionMode.FullRefresh : MonitorDetectionMode.MatchingSinglePass;
    }

    /// <summary>
    /// Matching is kept only with a cached complete snapshot for the route; otherwise the target is
    /// read fully.
    /// </summary>
    internal static MonitorDetectionMode ResolveProbeMode(MonitorDetectionMode requestedMode, MonitorSnapshot? cached)
        => requestedMode == MonitorDetectionMode.MatchingSinglePass && cached is not null ? MonitorDetectionMode.MatchingSinglePass : MonitorDetectionMode.FullRefresh;

    private static bool IsSameCachedMonitor(MonitorSnapshot snapshot, MonitorIdentity identity, MonitorTarget target)
        => IsSameCachedMonitor(snapshot, identity, target.DeviceName, target.PhysicalIndex);

    /// <summary>
    /// Finds the settings profile by stable ID, by hardware stable ID compared with the identity's
    /// StableId, or by last display path. Brightness is always added, so a monitor without a
    /// profile yields just {0x10}.
    /// </summary>
    internal IReadOnlySet<byte> GetEnabledFeatureCodes(MonitorIdentity identity)
    {
        var profile = m_settings.Monitors.FirstOrDefault(p =>
            string.Equals(p.StableId, identity.StableId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.HardwareStableId, identity.StableId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.LastKnownDisplayPath, identity.DisplayPath, StringComparison.OrdinalIgnoreCase));
        var codes = profile?.EnabledFeatureCodes.ToHashSet() ?? [];
        codes.Add(RfVcpBrightness);
        return codes;
    }

    /// <summary>
    /// Example: enabled {0x10, 0x12, 0x60} and supported {0x12} yield {0x10, 0x12}; brightness is
    /// kept even when unsupported.
    /// </summary>
    internal static IReadOnlySet<byte> FilterFeatureCodes(IEnumerable<byte> enabledFeatureCodes, IReadOnlySet<byte> supportedFeatureCodes)
    {
        var codes = enabledFeatureCodes.Where(code => code == RfVcpBrightness || supportedFeatureCodes.Contains(code)).ToHashSet();
        codes.Add(RfVcpBrightness);
        return codes;
    }

    // Returns null when the monitor refuses the read, so the snapshot comes back empty but valid.
    private uint? TryReadSetting(DisplayPathBuffer session, MonitorTarget target, byte feature, out bool supported)
    {
        try
        {
            // Set before the read so the out value is true whenever no Win32Exception occurs;
            // other exception types propagate to the detection catch blocks.
            supported = true;
            var op = $"{StringDecoder.DecodedString182()}{feature:X2}";
            var result = TimeNative(target, op, () => session.GetVcpFeature(feature));
            return result.Item1;
        }
        catch (Win32Exception)
        {
            supported = false;
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the read succeeds with a non-zero maximum; on a Win32Exception both
    /// outputs are zero.
    /// </summary>
    private bool TryReadFeature(DisplayPathBuffer session, MonitorTarget target, byte feature, out uint value, out uint maximum)
    {
        try
        {
            var op = $"{StringDecoder.DecodedString182()}{feature:X2}";
            var result = TimeNative(target, op, () => session.GetVcpFeature(feature));
            value = result.Item1;
            maximum = result.Item2;
            return maximum != 0;
        }
        catch (Win32Exception)
        {
            value = 0;
            maximum = 0;
            return false;
        }
    }

    /// <summary>
    /// The finally block logs the elapsed time for failed and successful native calls alike, and
    /// the exception still propagates.
    /// </summary>
    private T TimeNative<T>(MonitorTarget target, string op, Func<T> action)
    {
        var sw = Stopwatch.GetTimestamp();
        try
        {
            return action();
        }
        finally
        {
            var elapsed = Stopwatch.GetElapsedTime(sw);
            m_log.Information(nameof(WindowsMonitorDiscoveryService), $"  native {target.DeviceName} #{target.PhysicalIndex} {op}: {elapsed.TotalMilliseconds:0}ms");
        }
    }

    /// <summary>
    /// Select starts every mapper immediately with no concurrency limit. Task.WhenAll returns
    /// results in input order, so they line up with the target list, and it faults if any mapper
    /// throws.
    /// </summary>
    private static async Task<IReadOnlyList<TOut>> WhenStrictlyConcurrentAsync<TIn, TOut>(
        IReadOnlyList<TIn> items,
        Func<TIn, Task<TOut>> mapper,
        CancellationToken cancellationToken)
        => await Task.WhenAll(items.Select(async item =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await mapper(item).ConfigureAwait(false);
        })).ConfigureAwait(false);

    // Unique key for one physical monitor: its GDI route + position within that source.
    private static string Pending(string routeKey, int physicalIndex) => $"{routeKey}|{physicalIndex}";

    /// <summary>
    /// Builds a snapshot with no capabilities, readings or display modes and the Unsupported
    /// backend, carrying only the identity, route key, layout and diagnostic.
    /// </summary>
    private static MonitorSnapshot UnavailableSnapshot(string routeKey, global::App.Displays.DisplaySnapshot? route, string diagnostic, int physicalIndex = 0, DisplayBounds? bounds = null, bool isPrimary = false)
    {
        return new MonitorSnapshot(
            CreateMonitorIdentity(routeKey, route, route?.GetFriendlyName(), physicalIndex),
            new MonitorCapabilities(false, false, false, Array.Empty<InputSource>(), null, diagnostic, false, false),
            null, null, routeKey, physicalIndex, bounds, route?.GetDiagonalInches(),
            false, route?.GetConnector() ?? ConnectorTechnology.Unknown, isPrimary,
            null, null, null, MonitorBrightnessBackend.Unsupported, route?.GetIsInternalPanel() ?? false, null, false);
    }

    /// <summary>
    /// The hardware ID joins route key, physical index and name, e.g. "DISPLAY1|0|Panel". The
    /// display name falls back to the route key when the physical name is blank.
    /// </summary>
    private static MonitorIdentity CreateMonitorIdentity(string routeKey, global::App.Displays.DisplaySnapshot? route, string? physicalName, int physicalIndex)
    {
        var hardwareStableId = $"{routeKey}|{physicalIndex}|{physicalName}";
        var stableId = MonitorIdentityBuilder.BuildStableId(
            route?.GetVendor(), route?.GetModel(),
            route?.GetSerialNumber(), route?.GetDevicePath(),
            hardwareStableId,
            null);
        return new MonitorIdentity(
            stableId,
            route?.GetVendor() ?? string.Empty,
            route?.GetModel() ?? string.Empty,
            route?.GetSerialNumber() ?? string.Empty,
            route?.GetDevicePath() ?? string.Empty,
            hardwareStableId,
            string.IsNullOrWhiteSpace(physicalName) ? routeKey : physicalName,
            null);
    }

    private sealed record DetectionResult(MonitorSnapshot Snapshot);

    /// <summary>
    /// IsInternal marks built-in panels, which are probed through the firmware brightness service
    /// instead of DDC/CI.
    /// </summary>
    private sealed record MonitorTarget(nint MonitorHandle, string DeviceName, global::App.Displays.DisplaySnapshot? Route, int PhysicalIndex, DisplayBounds Bounds, bool IsPrimary, bool IsInternal = false);
}
