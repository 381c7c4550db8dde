/*
 * Supplies a read-only list of MonitorSnapshot values through its single GetSnapshots method.
 */
using System.Collections.Generic;
using PrideRen.Core.Models;

namespace Adapters;

internal interface IMonitorSnapshotSource
{
    IReadOnlyList<MonitorSnapshot> GetSnapshots();
}
