using System.IO;
using System.Text.Json;
using PrideRen.Core.Models;

namespace PrideRen.App.SystemServices;

/// <summary>The monitors of the last refresh and when they were saved.</summary>
internal sealed record MonitorSnapshotCacheEntry(DateTimeOffset UpdatedAt, IReadOnlyList<MonitorSnapshot> Snapshots);

/// <summary>
/// Keeps the monitors of the last refresh in one JSON file, so the next start shows them (and
/// primes discovery) before its first refresh finishes. A missing, unreadable or malformed file
/// reads as no cache; a save writes a temporary file and moves it over the old one.
/// </summary>
internal sealed class JsonMonitorSnapshotCache
{
    private readonly string path;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly SemaphoreSlim gate = new(1, 1);

    public JsonMonitorSnapshotCache(string path, Func<DateTimeOffset>? utcNow = null)
    {
        this.path = path;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<MonitorSnapshotCacheEntry?> LoadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var stream = File.OpenRead(path);
            var entry = await JsonSerializer.DeserializeAsync<MonitorSnapshotCacheEntry>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return entry?.Snapshots is { Count: > 0 } ? entry : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>IO failures reach the caller, which logs them.</summary>
    public async Task SaveAsync(IReadOnlyList<MonitorSnapshot> snapshots, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temporaryPath = path + ".tmp";
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, new MonitorSnapshotCacheEntry(utcNow(), snapshots.ToArray()), cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }
}
