/*
 * A timestamped diagnostic message, tagged with the area that produced it.
 */
using System.Collections.Concurrent;

namespace PrideRen.Core.Models;

public sealed record DiagnosticEntry(DateTimeOffset Timestamp, string Area, string Message);
