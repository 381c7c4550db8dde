/*
 * Declares two immutable records for a diagnostic export: one holds environment facts, the other
 * holds the request's destination, settings, monitor snapshots and recent diagnostics.
 */
using System.IO.Compression;
using System.Text.Json;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// As a positional record, two instances are equal only when every listed value matches.
/// </summary>
public sealed record DiagnosticEnvironmentInfo(
    DateTimeOffset GeneratedAtUtc,
    string MoniTweakVersion,
    bool IsSimulation,
    string OperatingSystem,
    string Framework,
    string ProcessArchitecture,
    string OsArchitecture,
    string Culture,
    int MonitorCount);

public sealed record DiagnosticExportRequest(
    string DestinationPath,
    string ApplicationVersion,
    bool IsSimulation,
    AppSettings Settings,
    IReadOnlyList<MonitorSnapshot> Monitors,
    IReadOnlyList<DiagnosticEntry> RecentDiagnostics,
    string ApplicationDataDirectory);
