using System.Collections.Generic;
using PrideRen.Core.Models;

namespace App.Displays;

/// <summary>
/// Record equality compares these arrays and lists by reference, not contents.
/// </summary>
internal sealed record ApplyResult(
    bool IsEnabled,
    DisplayPath[] Targets,
    OverlayBlock[] Adjustments,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<MonitorOperationResult> Results,
    IReadOnlyList<string> Errors,
    string ExpectedPrimaryMonitorId,
    bool IsRollbackEnabled,
    bool IsVerified);
