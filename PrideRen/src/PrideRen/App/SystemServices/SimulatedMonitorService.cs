/*
 * Keeps a row of fake monitors in memory and answers the discovery, control, mode, HDR, colour,
 * gamma and topology calls from the same objects. The constructor builds each monitor with fixed
 * defaults. Control writes go through Write and value reads go through Read, both under one lock,
 * so a later read returns what an earlier write stored. Detection turns the active monitors into
 * snapshots, optionally after a delay, and can drop the last monitor from the second detection on.
 * The topology calls switch monitors active or inactive, which hides them from detection and makes
 * later reads and writes report them unavailable.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.App.SystemServices;

/// <summary>
/// Simulation mode: one object stands in for every display service, so the program runs on a
/// machine without DDC/CI monitors. It holds a row of side-by-side monitors in memory (1920x1080,
/// three inputs, contrast) and remembers every value written to them; reads return what was last
/// written. Options: failing writes on the second monitor, a delay before each detection, the last
/// monitor leaving after the first detection, the first monitor being a built-in panel, HDR support.
/// The scenario is one of the named layouts the capture runs ask for; all of them use this layout.
/// </summary>
internal sealed class SimulatedMonitorService :
    IMonitorDiscoveryService,
    IMonitorControlService,
    IPrimaryDisplayService,
    IDisplayScaleService,
    IDisplayRefreshRateService,
    IDisplayResolutionService,
    IHdrService,
    IGpuColorProvider,
    ISoftwareGammaProvider,
    IWindowsDisplayTopologyService
{
    /// <summary>
    /// These are the three input sources that every external monitor offers; a built-in panel gets
    /// none. New monitors cycle through them by index, and SetInputAsync accepts only these codes.
    /// </summary>
    private static readonly InputSource[] Inputs = [new(0x0F, "DP1"), new(0x11, "HDMI1"), new(0x12, "HDMI2")];
    /// <summary>
    /// This is the only adjustable feature. Each monitor's Features dictionary is seeded with this
    /// code, so SetFeatureAsync accepts no other code.
    /// </summary>
    private const byte ContrastCode = 0x12;

    /// <summary>
    /// One lock guards the monitor list, every monitor's properties and the detection count. Writes
    /// from several threads therefore apply one at a time.
    /// </summary>
    private readonly object gate = new();
    private readonly bool failWrites;
    /// <summary>
    /// The delay is waited before the lock is taken, so a slow detection does not hold up writes.
    /// </summary>
    private readonly TimeSpan? detectionDelay;
    private readonly bool lastMonitorLeaves;
    private readonly List<SimulatedMonitor> monitors = [];
    private int detections;

    public SimulatedMonitorService(
        bool failWrites,
        TimeSpan? detectionDelay,
        bool lastMonitorLeaves,
        bool firstIsBuiltInPanel,
        int monitorCount,
        bool supportsHdr,
        string? scenario)
    {
        this.failWrites = failWrites;
        this.detectionDelay = detectionDelay;
        this.lastMonitorLeaves = lastMonitorLeaves;
        Scenario = scenario;
        // At least one monitor is always built, because a count of 0 or less gives one. Only index
        // 0 can be the built-in panel.
        for (var index = 0; index < Math.Max(1, monitorCount); index++)
        {
            monitors.Add(new SimulatedMonitor(index, firstIsBuiltInPanel && index == 0, supportsHdr));
        }
    }

    public string? Scenario { get; }

    public Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(CancellationToken cancellationToken = default) =>
        DetectAsync(MonitorDetectionMode.Fast, cancellationToken);

    public async Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(MonitorDetectionMode mode, CancellationToken cancellationToken = default)
    {
        if (detectionDelay is { } delay)
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        lock (gate)
        {
            detections++;
            // With three monitors and lastMonitorLeaves set, the first call returns SIM-01 to
            // SIM-03 and every later call returns only SIM-01 and SIM-02. Monitors switched off
            // through ApplyAsync are then filtered out as well.
            var present = lastMonitorLeaves && detections > 1 && monitors.Count > 1 ? monitors.Take(monitors.Count - 1) : monitors;
            return present.Where(monitor => monitor.IsActive).Select(ToSnapshot).ToArray();
        }
    }

    /// <summary>
    /// Values above 100 are stored as 100, so writing 150 reads back as 100.
    /// </summary>
    public Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default) =>
        Write(monitorId, monitor => monitor.Brightness = Math.Min(value, 100));

    /// <summary>
    /// The write is refused as Unsupported on the built-in panel and for any code outside Inputs.
    /// </summary>
    public Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default) =>
        Write(monitorId, monitor => monitor.Input = value, monitor => !monitor.IsBuiltInPanel && Inputs.Any(input => input.Code == value));

    public Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default) =>
        Write(monitorId, monitor => monitor.IsPoweredOn = powerOn, monitor => !monitor.IsBuiltInPanel);

    /// <summary>
    /// Only codes already present in Features, which is the contrast code, are accepted. The
    /// percentage is capped at 100.
    /// </summary>
    public Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint percentage, CancellationToken cancellationToken = default) =>
        Write(monitorId, monitor => monitor.Features[code] = Math.Min(percentage, 100), monitor => monitor.Features.ContainsKey(code));

    public Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default) =>
        Read(monitorId, monitor => (uint?)monitor.Brightness);

    /// <summary>
    /// A built-in panel reads as Success with a null input, not as Unavailable.
    /// </summary>
    public Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default) =>
        Read(monitorId, monitor => monitor.IsBuiltInPanel ? null : (byte?)monitor.Input);

    /// <summary>
    /// An unknown feature code also reads as Success with a null value.
    /// </summary>
    public Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken = default) =>
        Read(monitorId, monitor => monitor.Features.TryGetValue(code, out var value) ? value : (uint?)null);

    /// <summary>
    /// The target becomes the only primary, and every other monitor's flag is cleared inside the
    /// same lock. An inactive or unknown target reports Unavailable and nothing changes.
    /// </summary>
    public Task<MonitorOperationResult> SetPrimaryAsync(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, primary =>
        {
            foreach (var monitor in monitors)
            {
                monitor.IsPrimary = ReferenceEquals(monitor, primary);
            }
        });

    /// <summary>
    /// Only the listed scales are accepted. For example, 110 reports Unsupported and the stored
    /// scale stays.
    /// </summary>
    public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.Scale = percentage, _ => SimulatedMonitor.Scales.Contains(percentage));

    /// <summary>
    /// The rate must equal a listed value exactly, so 59.94 reports Unsupported.
    /// </summary>
    public Task<MonitorOperationResult> SetRefreshRateAsync(MonitorSnapshot target, double hertz, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.RefreshRate = hertz, _ => SimulatedMonitor.RefreshRates.Contains(hertz));

    public Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.Resolution = new ScreenResolution(width, height),
            _ => SimulatedMonitor.Resolutions.Contains(new ScreenResolution(width, height)));

    /// <summary>
    /// This probe does not check whether the monitor is active. An unknown id reads as no HDR
    /// support, off, with the last flag always false.
    /// </summary>
    public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var monitor = Find(target.Identity.StableId);
            return Task.FromResult(new HdrState(monitor?.SupportsHdr == true, monitor?.IsHdrEnabled == true, false));
        }
    }

    public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.IsHdrEnabled = enabled, monitor => monitor.SupportsHdr);

    /// <summary>
    /// This is an explicit implementation because IHdrService and ISoftwareGammaProvider also
    /// declare ProbeAsync with the same parameters. It reports the stored saturation with a 0 to
    /// 100 range.
    /// </summary>
    Task<GpuColorCapability> IGpuColorProvider.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            var monitor = Find(target.Identity.StableId);
            return Task.FromResult(monitor is null
                ? new GpuColorCapability(false, null, null, null, null)
                : new GpuColorCapability(true, nameof(SimulatedMonitorService), (int)monitor.Saturation, 0, 100));
        }
    }

    public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.Saturation = Math.Min(percentage, 100));

    Task<SoftwareGammaCapability> ISoftwareGammaProvider.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            var monitor = Find(target.Identity.StableId);
            // CanRestoreBaseline is true only while the stored factor differs from MinimumFactor,
            // which is the value RestoreBaselineAsync writes back.
            return Task.FromResult(monitor is null
                ? new SoftwareGammaCapability(false, false, null, nameof(SimulatedMonitorService), UnavailableReason: SoftwareGammaUnavailableReason.DisplayDeviceNotFound)
                : new SoftwareGammaCapability(true, true, monitor.GammaFactor, nameof(SimulatedMonitorService), CanRestoreBaseline: monitor.GammaFactor != SoftwareGammaMath.MinimumFactor));
        }
    }

    /// <summary>
    /// The factor is accepted only when the caller opted in and SoftwareGammaMath accepts it;
    /// otherwise the result is Unsupported and the stored factor stays.
    /// </summary>
    public Task<MonitorOperationResult> SetFactorAsync(MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.GammaFactor = factor, _ => optedIn && SoftwareGammaMath.IsValidFactor(factor));

    public Task<MonitorOperationResult> RestoreBaselineAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) =>
        Write(target.Identity.StableId, monitor => monitor.GammaFactor = SoftwareGammaMath.MinimumFactor);

    /// <summary>
    /// Every monitor is listed, and inactive ones appear as InactiveAvailable so they can be
    /// offered for switching back on.
    /// </summary>
    public Task<WindowsDisplayTopologyInventory> GetInventoryAsync(IReadOnlyList<MonitorProfile> profiles, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult(new WindowsDisplayTopologyInventory(monitors
                .Select(monitor => new WindowsDisplayTopologyTarget(
                    monitor.Id,
                    monitor.Name,
                    monitor.DisplayPath,
                    monitor.IsActive,
                    monitor.IsPrimary,
                    monitor.IsActive ? WindowsDisplayTopologyAvailability.Active : WindowsDisplayTopologyAvailability.InactiveAvailable))
                .ToArray()));
        }
    }

    public Task<WindowsDisplayTopologyMutationResult> ApplyAsync(WindowsDisplayTopologyMutation mutation, IReadOnlyList<MonitorProfile> profiles, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Windows keeps at least one display on: a mutation that would turn off every display
            // is refused as a whole.
            bool Contains(IReadOnlyList<string> ids, SimulatedMonitor monitor) => ids.Contains(monitor.Id, StringComparer.OrdinalIgnoreCase);
            // For example, with two active monitors, a mutation that disables both and enables
            // none leaves no monitor on. It then returns failure, Blocked for each disabled id,
            // and the unchanged active ids. Only ids of known monitors count towards this check.
            if (!monitors.Any(monitor => Contains(mutation.EnableMonitorIds, monitor) || (monitor.IsActive && !Contains(mutation.DisableMonitorIds, monitor))))
            {
                return Task.FromResult(new WindowsDisplayTopologyMutationResult(false,
                    mutation.DisableMonitorIds.Select(id => Result(id, MonitorOperationStatus.Blocked)).ToArray(), ActiveIds()));
            }

            var results = new List<MonitorOperationResult>();
            // Enables are applied before disables, so an id that appears in both lists ends
            // inactive.
            foreach (var (ids, active) in new[] { (mutation.EnableMonitorIds, true), (mutation.DisableMonitorIds, false) })
            {
                foreach (var id in ids)
                {
                    var monitor = Find(id);
                    if (monitor is not null)
                    {
                        monitor.IsActive = active;
                    }

                    // An unknown id reports Unavailable without stopping the ids after it.
                    results.Add(Result(id, monitor is null ? MonitorOperationStatus.Unavailable : MonitorOperationStatus.Success));
                }
            }

            // The preferred primary is taken only if it exists and is active after the changes;
            // otherwise the primary flags stay as they were.
            if (mutation.PreferredPrimaryMonitorId is { } primaryId && Find(primaryId) is { IsActive: true } primary)
            {
                monitors.ForEach(monitor => monitor.IsPrimary = ReferenceEquals(monitor, primary));
            }

            // The result holds the active ids after the change and the id of the first monitor
            // flagged primary, or null when none is flagged.
            return Task.FromResult(new WindowsDisplayTopologyMutationResult(true, results, ActiveIds(), monitors.FirstOrDefault(monitor => monitor.IsPrimary)?.Id));
        }
    }

    private string[] ActiveIds() => monitors.Where(monitor => monitor.IsActive).Select(monitor => monitor.Id).ToArray();

    /// <summary>
    /// Ids match ignoring case, so sim-01 finds SIM-01.
    /// </summary>
    private SimulatedMonitor? Find(string monitorId) =>
        monitors.FirstOrDefault(monitor => string.Equals(monitor.Id, monitorId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The checks run in a fixed order: an unknown or inactive monitor gives Unavailable, then the
    /// optional support test gives Unsupported, then the failWrites rule gives Failed. A write that
    /// stops at any step leaves the monitor unchanged.
    /// </summary>
    private Task<MonitorOperationResult> Write(string monitorId, Action<SimulatedMonitor> apply, Func<SimulatedMonitor, bool>? supported = null)
    {
        lock (gate)
        {
            var monitor = Find(monitorId);
            if (monitor is null || !monitor.IsActive)
            {
                return Task.FromResult(Result(monitorId, MonitorOperationStatus.Unavailable));
            }

            if (supported?.Invoke(monitor) == false)
            {
                return Task.FromResult(Result(monitorId, MonitorOperationStatus.Unsupported));
            }

            // Index 1 is the second monitor. With failWrites set, every write to it that passes
            // the earlier checks fails, while the other monitors still accept theirs.
            if (failWrites && monitor.Index == 1)
            {
                return Task.FromResult(Result(monitorId, MonitorOperationStatus.Failed));
            }

            apply(monitor);
            return Task.FromResult(Result(monitorId, MonitorOperationStatus.Success));
        }
    }

    private Task<(MonitorOperationResult Result, T? Value)> Read<T>(string monitorId, Func<SimulatedMonitor, T?> read)
    {
        lock (gate)
        {
            var monitor = Find(monitorId);
            // Missing and inactive monitors both read as Unavailable with the default value.
            return Task.FromResult<(MonitorOperationResult, T?)>(monitor is { IsActive: true }
                ? (Result(monitorId, MonitorOperationStatus.Success), read(monitor))
                : (Result(monitorId, MonitorOperationStatus.Unavailable), default));
        }
    }

    /// <summary>
    /// The message is the class name followed by the status, for example "SimulatedMonitorService
    /// Failed".
    /// </summary>
    private static MonitorOperationResult Result(string monitorId, MonitorOperationStatus status) =>
        new(monitorId, status, $"{nameof(SimulatedMonitorService)} {status}");

    private static MonitorSnapshot ToSnapshot(SimulatedMonitor monitor)
    {
        // Monitors are placed 1920 pixels apart by index, whatever their resolution. For example,
        // index 1 at 1280x720 yields DisplayBounds(1920, 0, 3200, 720).
        var left = monitor.Index * 1920;
        var resolution = monitor.Resolution;
        var identity = new MonitorIdentity(monitor.Id, "SIM", $"{1000 + monitor.Index}", $"{monitor.Index + 1}", monitor.DisplayPath,
            $@"\\.\DISPLAY{monitor.Index + 1}", monitor.Name);
        // A built-in panel gets no inputs, an empty capability string and no adjustable features,
        // and it uses the Windows brightness backend instead of DDC/CI.
        var capabilities = new MonitorCapabilities(!monitor.IsBuiltInPanel, true, !monitor.IsBuiltInPanel,
            monitor.IsBuiltInPanel ? [] : Inputs, monitor.IsBuiltInPanel ? string.Empty : "(vcp(10 12 60 D6))")
        {
            AdjustableFeatures = monitor.IsBuiltInPanel ? [] : [new MonitorFeature(ContrastCode, "Contrast", FeatureKind.Continuous, monitor.Features[ContrastCode], 100)],
        };
        // The offered display modes are every resolution paired with every refresh rate, nine in
        // all. The current mode is the stored resolution and rate.
        return new MonitorSnapshot(
            identity,
            capabilities,
            monitor.Brightness,
            monitor.IsBuiltInPanel ? null : monitor.Input,
            identity.DeviceName,
            monitor.Index,
            new DisplayBounds(left, 0, left + resolution.Width, resolution.Height),
            27,
            monitor.IsBuiltInPanel,
            monitor.IsBuiltInPanel ? ConnectorTechnology.Unknown : ConnectorTechnology.DisplayPort,
            monitor.IsPrimary,
            new DisplayScaleState(monitor.Scale, 100, SimulatedMonitor.Scales),
            new RefreshRateState(monitor.RefreshRate, SimulatedMonitor.RefreshRates),
            new ResolutionState(resolution, SimulatedMonitor.Resolutions),
            monitor.IsBuiltInPanel ? MonitorBrightnessBackend.Windows : MonitorBrightnessBackend.DdcCi,
            monitor.IsBuiltInPanel,
            new DisplayModeState(new ScreenDisplayMode(resolution, monitor.RefreshRate),
                SimulatedMonitor.Resolutions.SelectMany(size => SimulatedMonitor.RefreshRates.Select(rate => new ScreenDisplayMode(size, rate))).ToArray()),
            false);
    }

    /// <summary>
    /// Holds the state of one simulated monitor. Its properties are read and written only inside
    /// the service's lock.
    /// </summary>
    private sealed class SimulatedMonitor(int index, bool isBuiltInPanel, bool supportsHdr)
    {
        /// <summary>
        /// These shared lists are the only values that the scale, refresh-rate and resolution
        /// setters accept, and each snapshot offers them as the choices.
        /// </summary>
        public static readonly uint[] Scales = [100, 125, 150, 175];
        public static readonly double[] RefreshRates = [144, 120, 60];
        public static readonly ScreenResolution[] Resolutions = [new(1920, 1080), new(1600, 900), new(1280, 720)];

        public int Index => index;
        /// <summary>
        /// Numbering starts at 1 with zero padding, so index 0 gives SIM-01 and a display path
        /// containing SIM0001#1.
        /// </summary>
        public string Id => $"SIM-{index + 1:D2}";
        public string Name => $"{nameof(SimulatedMonitorService)} {index + 1}";
        public string DisplayPath => $@"\\?\DISPLAY#SIM{index + 1:D4}#{index + 1}";
        public bool IsBuiltInPanel => isBuiltInPanel;
        public bool SupportsHdr => supportsHdr;
        /// <summary>
        /// The modulo applies to index * 10 before the subtraction. Index 0 gives 70, 1 gives 60
        /// and 5 gives 20, and index 6 starts again at 70.
        /// </summary>
        public uint Brightness { get; set; } = (uint)(70 - index * 10 % 60);
        /// <summary>
        /// Inputs are assigned round-robin: indexes 0, 1 and 2 take the three inputs in order, and
        /// index 3 starts again at the first.
        /// </summary>
        public byte Input { get; set; } = Inputs[index % Inputs.Length].Code;
        public Dictionary<byte, uint> Features { get; } = new() { [ContrastCode] = 50 };
        public bool IsPoweredOn { get; set; } = true;
        /// <summary>
        /// Index 0 starts as primary; SetPrimaryAsync and ApplyAsync move the flag.
        /// </summary>
        public bool IsPrimary { get; set; } = index == 0;
        public bool IsActive { get; set; } = true;
        public uint Scale { get; set; } = 100;
        public double RefreshRate { get; set; } = 60;
        public ScreenResolution Resolution { get; set; } = Resolutions[0];
        public bool IsHdrEnabled { get; set; }
        public uint Saturation { get; set; } = 50;
        /// <summary>
        /// The factor starts at the baseline, so the gamma probe reports nothing to restore until a
        /// factor is set.
        /// </summary>
        public double GammaFactor { get; set; } = SoftwareGammaMath.MinimumFactor;
    }
}
