/*
 * Records informational and error messages tagged by area, with an optional exception on errors,
 * and exposes recent entries as DiagnosticEntry items.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface ILocalLog
{
    IReadOnlyList<DiagnosticEntry> Recent { get; }

    void Information(string area, string message);
    void Error(string area, string message, Exception? exception = null);
}
