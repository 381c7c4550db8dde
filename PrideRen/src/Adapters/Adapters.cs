/*
 * Wraps the program's monitor, display, HDR, GPU colour and theme services so that reads still
 * work but changes are refused. Each setter returns an already completed task holding a
 * NotSupported result keyed by the monitor's id, with a message from the string table. Setters
 * never call an inner service and ignore their cancellation token. Getters and probes pass
 * straight through to the wrapped inner service, so their results, exceptions and cancellation
 * come from it. The Stub classes have no inner service and refuse their single operation outright.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using StringTables;

namespace Adapters;

/// <summary>
/// Decorator that keeps monitor reads working through inner and turns all four setters into
/// refusals, so the inner service's own setters are never reached.
/// </summary>
internal sealed class FallbackMonitorControlService : IMonitorControlService
{
	/// <summary>
	/// Target of the three getters; it is not null-checked, so a null passed to the constructor
	/// only surfaces when a getter is called.
	/// </summary>
	private readonly IMonitorControlService inner;

	public FallbackMonitorControlService(IMonitorControlService inner)
	{
		this.inner = inner;
	}

	/// <summary>
	/// Shared refusal builder for the monitor-control setters, so all four report the same status
	/// and message for the given id.
	/// </summary>
	private static MonitorOperationResult NotSupported(string monitorId)
	{
		return new MonitorOperationResult(monitorId, MonitorOperationStatus.NotSupported, StringTable.MonitorControlNotSupported());
	}

	/// <summary>
	/// The value is ignored: SetBrightnessAsync("A", 80) completes with NotSupported for "A" just
	/// as a value of 0 would.
	/// </summary>
	public Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(NotSupported(monitorId));
	}

	public Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(NotSupported(monitorId));
	}

	public Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(NotSupported(monitorId));
	}

	public Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint percentage, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(NotSupported(monitorId));
	}

	/// <summary>
	/// Delegated unchanged, cancellation token included, so the caller sees the inner service's
	/// result tuple and any exception it throws.
	/// </summary>
	public Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return inner.GetBrightnessAsync(monitorId, cancellationToken);
	}

	public Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return inner.GetInputAsync(monitorId, cancellationToken);
	}

	public Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken = default(CancellationToken))
	{
		return inner.GetFeatureAsync(monitorId, code, cancellationToken);
	}
}
/// <summary>
/// Refuses scale changes for any target; the result id is read from target.Identity.StableId, so a
/// null target or identity throws instead of returning a result.
/// </summary>
internal sealed class StubDisplayScaleService : IDisplayScaleService
{
	public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, StringTable.ScaleNotSupported()));
	}
}
internal sealed class StubDisplayResolutionService : IDisplayResolutionService
{
	public Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, StringTable.ResolutionNotSupported()));
	}
}
internal sealed class StubDisplayRefreshRateService : IDisplayRefreshRateService
{
	public Task<MonitorOperationResult> SetRefreshRateAsync(MonitorSnapshot target, double hertz, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, StringTable.RefreshRateNotSupported()));
	}
}
/// <summary>
/// activeMonitors is not read; the result names only the requested target.
/// </summary>
internal sealed class StubPrimaryDisplayService : IPrimaryDisplayService
{
	public Task<MonitorOperationResult> SetPrimaryAsync(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, StringTable.PrimaryDisplayNotSupported()));
	}
}
/// <summary>
/// HDR state can still be probed through inner, but enabling or disabling HDR is refused without
/// calling it.
/// </summary>
internal sealed class ForwardingHdrService : IHdrService
{
	private readonly IHdrService inner;

	public ForwardingHdrService(IHdrService inner)
	{
		this.inner = inner;
	}

	public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default(CancellationToken))
	{
		return inner.ProbeAsync(target, cancellationToken);
	}

	public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, StringTable.HdrNotSupported()));
	}
}
/// <summary>
/// Capability probing forwards to inner; saturation changes are answered with NotSupported and
/// never reach it.
/// </summary>
internal sealed class ForwardingGpuColorProvider : IGpuColorProvider
{
	private readonly IGpuColorProvider inner;

	public ForwardingGpuColorProvider(IGpuColorProvider inner)
	{
		this.inner = inner;
	}

	public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default(CancellationToken))
	{
		return inner.ProbeAsync(target, cancellationToken);
	}

	public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default(CancellationToken))
	{
		return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, StringTable.SaturationNotSupported()));
	}
}
internal sealed class ForwardingWindowsThemeService : IWindowsThemeService
{
	private readonly IWindowsThemeService inner;

	public ForwardingWindowsThemeService(IWindowsThemeService inner)
	{
		this.inner = inner;
	}

	/// <summary>
	/// Does nothing and does not call inner, so the theme is left as it is, and the caller gets no
	/// result telling it the toggle had no effect.
	/// </summary>
	public void ToggleTheme()
	{
	}

	/// <summary>
	/// Reads the current theme from inner, so the answer stays accurate even though ToggleTheme
	/// never changes it.
	/// </summary>
	public bool IsLightTheme()
	{
		return inner.IsLightTheme();
	}
}
