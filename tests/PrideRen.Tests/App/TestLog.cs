/*
 * Test double for the local log that ignores information messages, keeps error texts under a lock,
 * and reports no recent entries.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Tests.App;

internal sealed class TestLog : ILocalLog
{
    public List<string> Errors { get; } = [];

    public IReadOnlyList<DiagnosticEntry> Recent => [];

    public void Information(string area, string message)
    {
    }

    public void Error(string area, string message, Exception? exception = null)
    {
        lock (Errors) Errors.Add(message);
    }
}
