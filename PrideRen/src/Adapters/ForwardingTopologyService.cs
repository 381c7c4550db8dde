/*
 * Exposes the display topology read-only: inventory queries pass through to the wrapped service
 * unchanged. Any mutation is answered at once, without calling the inner service, with a result
 * whose flag is false, one NotSupported entry per affected monitor, an empty string array and a
 * null last value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using StringTables;

namespace Adapters;

internal sealed class ForwardingTopologyService : IWindowsDisplayTopologyService
{
	private readonly IWindowsDisplayTopologyService inner;

	public ForwardingTopologyService(IWindowsDisplayTopologyService inner)
	{
		this.inner = inner;
	}

	public Task<WindowsDisplayTopologyInventory> GetInventoryAsync(IReadOnlyList<MonitorProfile> profiles, CancellationToken cancellationToken = default(CancellationToken))
	{
		return inner.GetInventoryAsync(profiles, cancellationToken);
	}

	public Task<WindowsDisplayTopologyMutationResult> ApplyAsync(WindowsDisplayTopologyMutation mutation, IReadOnlyList<MonitorProfile> profiles, CancellationToken cancellationToken = default(CancellationToken))
	{
		// Enable and disable ids are merged and de-duplicated ignoring case, so enabling "a" and
		// disabling "A" yields a single NotSupported entry named "a".
		return Task.FromResult(new WindowsDisplayTopologyMutationResult(false, (from monitorId in mutation.EnableMonitorIds.Concat(mutation.DisableMonitorIds).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
			select new MonitorOperationResult(monitorId, MonitorOperationStatus.NotSupported, StringTable.LoadString3902())).ToArray(), Array.Empty<string>(), null));
	}
}
