/*
 * Keeps diagnostics both in memory and on disk. Each write goes into a bounded queue and is
 * appended as a tab-separated line to a current file, which is shifted into numbered copies once
 * it reaches the size limit. One lock covers the queue and all file work, so writers and Recent
 * readers never interleave.
 */
using System.IO;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>本地可观测日志：当前文件 + 最多 5 个约 1MB 轮转文件，内存保留最近 100 条。</summary>
public sealed class RotatingFileLog : ILocalLog
{
    private const int MaxEntries = 100;
    private const long MaxBytes = 1000000;
    private const int Files = 5;

    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Queue<DiagnosticEntry> _entries = new();

    public RotatingFileLog(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            ProductInfo.DataDirectory, DesktopStatePaths.LogDirectoryName);
    }

    public IReadOnlyList<DiagnosticEntry> Recent
    {
        get
        {
            lock (_gate)
            {
                // The queue holds the oldest entry first, so reversing it gives a newest-first
                // copy.
                return _entries.Reverse().ToArray();
            }
        }
    }

    public void Information(string area, string message) => Write("INFO", area, message, null);

    public void Error(string area, string message, Exception? exception = null)
    {
        Write("ERROR", area, exception is null ? message : $"{message} — {exception.GetType().Name}: {exception.Message}", exception);
    }

    private void Write(string level, string area, string message, Exception? exception)
    {
        // The user name is masked case-insensitively. The disk line also carries the full
        // exception text, masked the same way, while the memory entry keeps only the message.
        var safeMessage = message.Replace(Environment.UserName, "<user>", StringComparison.OrdinalIgnoreCase);
        var detail = exception is null ? safeMessage : $"{safeMessage}{Environment.NewLine}{exception}"
            .Replace(Environment.UserName, "<user>", StringComparison.OrdinalIgnoreCase);
        var entry = new DiagnosticEntry(DateTimeOffset.Now, area, safeMessage);

        lock (_gate)
        {
            _entries.Enqueue(entry);
            while (_entries.Count > MaxEntries) _entries.Dequeue();
            try
            {
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, DesktopStatePaths.CurrentFileName);
                // Size is checked before appending, so the file can pass 1,000,000 bytes by one
                // line until the next write rotates it.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxBytes) Rotate(path);
                File.AppendAllText(
                    path,
                    $"{entry.Timestamp:O}\t{level}\t{area}\t{detail}{Environment.NewLine}",
                    System.Text.Encoding.UTF8);
            }
            catch (IOException)
            {
                // 诊断不能成为主流程故障。当前条目仍在内存中。
            }
            catch (UnauthorizedAccessException)
            {
                // Same rationale: the entry is still kept in memory.
            }
        }
    }

    private static void Rotate(string current)
    {
        // With Files = 5 this moves .4→.5, then .3→.4, .2→.3 and .1→.2, working down so no copy is
        // overwritten before it moves. The old .5 is replaced, so at most five copies are kept.
        for (var index = Files - 1; index >= 1; index--)
        {
            var source = $"{current}.{index}";
            var destination = $"{current}.{index + 1}";
            if (File.Exists(source)) File.Move(source, destination, true);
        }
        File.Move(current, current + ".1", true);
    }
}
