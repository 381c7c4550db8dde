/*
 * Supplies test doubles for the Windows tests: a log that keeps only message text, and a factory
 * that builds a MonitorSnapshot from a few chosen fields, with the rest held fixed.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Tests.Windows;

/// <summary>
/// Records each message under a lock on Lines, so concurrent callers can log safely; the area and
/// the exception are dropped, and Recent is always empty.
/// </summary>
internal sealed class ListLog : ILocalLog
{
    public List<string> Lines { get; } = [];
    public IReadOnlyList<DiagnosticEntry> Recent => [];
    public void Information(string area, string message) { lock (Lines) Lines.Add(message); }
    public void Error(string area, string message, Exception? exception = null) { lock (Lines) Lines.Add(message); }
}

internal static class TestMonitors
{
    /// <summary>
    /// The first capability flag is the inverse of isInternal and the second is whether brightness
    /// has a value; null features become an empty list, and bounds are always 1920 by 1080 at the
    /// origin.
    /// </summary>
    public static MonitorSnapshot Snapshot(
        string stableId,
        string route = @"\\.\DISPLAY1",
        bool isInternal = false,
        MonitorBrightnessBackend backend = MonitorBrightnessBackend.DdcCi,
        string? rawCapabilities = "(vcp(10 12))",
        uint? brightness = 50,
        bool transient = false,
        int physicalIndex = 0,
        string displayPath = "",
        IReadOnlyList<MonitorFeature>? features = null)
        => new(
            new MonitorIdentity(stableId, "DEL", "A0B1", "", displayPath, "dev", "Monitor"),
            new MonitorCapabilities(!isInternal, brightness.HasValue, false, [], rawCapabilities!) { AdjustableFeatures = features ?? [] },
            brightness, null, route, physicalIndex, new DisplayBounds(0, 0, 1920, 1080), null, false,
            ConnectorTechnology.Unknown, false, null, null, null, backend, isInternal, null, transient);
}
