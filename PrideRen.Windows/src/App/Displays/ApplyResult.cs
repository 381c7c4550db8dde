/*
 * Bundles a display-topology result into one positional record: success, path and mode arrays,
 * monitor id lists and per-monitor results.
 */
using System.Collections.Generic;
using PrideRen.Core.Models;

namespace App.Displays;

/// <summary>
/// Record equality compares the arrays and lists by reference, not element by element.
/// </summary>
internal sealed record TopologyOutcome(
    bool Success,
    DisplayPath[] Paths,
    DISPLAYCONFIG_MODE_INFO[] Modes,
    IReadOnlyList<string> AppliedMonitorIds,
    IReadOnlyList<MonitorOperationResult> OperationResults,
    IReadOnlyList<string> ExpectedActiveMonitorIds,
    string? ExpectedPrimaryMonitorId,
    bool AllowChanges,
    bool UsesVirtualTopology);
