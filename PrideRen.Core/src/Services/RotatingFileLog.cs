using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Diagnostics without telemetry: a small rotating local log plus in-memory recent entries.
///
/// <para>
/// Rotation keeps one active file under 1,000,000 bytes and five historical files. The
/// current user name is redacted from messages and exception details; callers must not
/// attach profile contents or other user-controlled values to diagnostics. The active
/// file is serialized for atomic line appends across threads sharing the process singleton.
/// </para>
/// </summary>
public sealed class RotatingFileLog : ILocalLog
{
    private const int MaxRecentEntries = 100;
    private const long MaxFileBytes = 1_000_000;
    private const int MaxHistoricalFiles = 5;
    private readonly string directory;
    private readonly object sync = new();
    private readonly Queue<DiagnosticEntry> recent = new();

    public RotatingFileLog(string? directory = null)
    {
        this.directory = directory ??
            Path.Combine(ProductInfo.DataDirectory, ExceptionHelpers.Log);
    }

    public IReadOnlyList<DiagnosticEntry> Recent
    {
        get
        {
            lock (sync)
            {
                // Newest first. The array is copied under the lock, so callers never enumerate the
                // queue while another thread writes.
                return recent.Reverse().ToArray();
            }
        }
    }

    public void Information(string area, string message)
    {
        Write(ExceptionHelpers.Info, area, message, null);
    }

    public void Error(string area, string message, Exception? exception = null)
    {
        var detail = exception == null ? message : $"{message} ({exception.GetType().Name}): {exception.Message}";
        Write(ExceptionHelpers.Error, area, detail, exception);
    }

    private void Write(string level, string area, string message, Exception? exception)
    {
        // Matching ignores case, so any casing of the user name is masked. The detail below is
        // redacted again after the exception text is appended, because that text includes the
        // stack trace.
        string redactedMessage = message.Replace(
            Environment.UserName, ExceptionHelpers.Redacted, StringComparison.OrdinalIgnoreCase);
        string redactedDetail = exception == null
            ? redactedMessage
            : $"{redactedMessage}{Environment.NewLine}{exception}".Replace(
                Environment.UserName, ExceptionHelpers.Redacted, StringComparison.OrdinalIgnoreCase);
        // The in-memory entry keeps only the message. The exception text goes to the file alone.
        var entry = new DiagnosticEntry(DateTimeOffset.Now, area, redactedMessage);

        lock (sync)
        {
            recent.Enqueue(entry);
            // Caps memory at 100 entries by dropping the oldest first.
            while (recent.Count > MaxRecentEntries)
            {
                recent.Dequeue();
            }

            try
            {
                Directory.CreateDirectory(directory);
                string active = Path.Combine(directory, ExceptionHelpers.ActiveLog);
                // Size is checked before appending, so rotation happens on the first write after
                // the file has reached the limit.
                if (File.Exists(active) && new FileInfo(active).Length >= MaxFileBytes)
                {
                    Rotate(active);
                }

                File.AppendAllText(
                    active,
                    $"{entry.Timestamp:O}\t{level}\t{area}\t{redactedDetail}{Environment.NewLine}",
                    Encoding.UTF8);
            }
            catch (IOException)
            {
                // Diagnostic logging must never turn an otherwise recoverable operation into a crash.
            }
            catch (UnauthorizedAccessException)
            {
                // Disk diagnostics are additive. The in-memory recent entries are still kept.
            }
        }
    }

    private static void Rotate(string active)
    {
        // Shift from the highest index down so each file moves before its slot is overwritten. The
        // .4 file replaces .5, which drops the oldest history.
        for (int i = MaxHistoricalFiles - 1; i >= 1; i--)
        {
            var source = $"{active}.{i}";
            var destination = $"{active}.{i + 1}";
            if (File.Exists(source))
            {
                File.Move(source, destination, overwrite: true);
            }
        }

        File.Move(active, $"{active}.1", overwrite: true);
    }
}
