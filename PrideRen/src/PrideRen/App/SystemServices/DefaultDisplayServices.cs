using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using StringTables;

namespace PrideRen.App.SystemServices;

// What the main view model falls back to when the App hands it no service for a display feature:
// every probe reports the feature missing and every change is refused, so the controls stay hidden.

/// <summary>HDR is reported unsupported and never switched.</summary>
internal sealed class DefaultHdrService : IHdrService
{
    public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
        => Task.FromResult(new HdrState(false, false, false));

    public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default)
        => Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unsupported, StringTable.HdrNotSupported()));
}

/// <summary>Software gamma is reported unavailable; nothing is written or restored.</summary>
internal sealed class DefaultSoftwareGammaService : ISoftwareGammaProvider
{
    public Task<SoftwareGammaCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
        => Task.FromResult(new SoftwareGammaCapability(false, false, null, nameof(DefaultSoftwareGammaService)));

    public Task<MonitorOperationResult> SetFactorAsync(MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default)
        => Task.FromResult(Unsupported(target));

    public Task<MonitorOperationResult> RestoreBaselineAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
        => Task.FromResult(Unsupported(target));

    private static MonitorOperationResult Unsupported(MonitorSnapshot target)
        => new(target.Identity.StableId, MonitorOperationStatus.Unsupported, StringTable.MonitorControlNotSupported());
}

/// <summary>The Windows topology holds no target and no display is turned on or off.</summary>
internal sealed class TopologyService : IWindowsDisplayTopologyService
{
    public Task<WindowsDisplayTopologyInventory> GetInventoryAsync(IReadOnlyList<MonitorProfile> profiles, CancellationToken cancellationToken = default)
        => Task.FromResult(new WindowsDisplayTopologyInventory([]));

    public Task<WindowsDisplayTopologyMutationResult> ApplyAsync(WindowsDisplayTopologyMutation mutation, IReadOnlyList<MonitorProfile> profiles, CancellationToken cancellationToken = default)
        => Task.FromResult(new WindowsDisplayTopologyMutationResult(
            false,
            mutation.EnableMonitorIds.Concat(mutation.DisableMonitorIds)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(monitorId => new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported, StringTable.LoadString3902()))
                .ToArray(),
            []));
}
