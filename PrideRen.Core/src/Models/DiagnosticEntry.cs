/*
 * Immutable record of one timestamped diagnostic message tagged with an area.
 */
namespace PrideRen.Core.Models;

public sealed record DiagnosticEntry(DateTimeOffset Timestamp, string Area, string Message);
