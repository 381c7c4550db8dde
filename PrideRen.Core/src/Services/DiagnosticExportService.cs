/*
 * Builds a diagnostic zip archive and places it at the requested destination. ExportAsync writes
 * the archive to a uniquely named temporary file beside the destination. It adds entries for
 * environment details, the request's settings, monitors and recent diagnostics, a README, the app
 * log and any recent settings snapshots, then moves the finished file onto the destination.
 * WriteJsonAsync and WriteTextAsync each create one compressed entry and stream into it, and
 * AddFile copies a file only when it exists. The finally block deletes the temporary file, so a
 * failed or cancelled export never touches the destination.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public static class DiagnosticExportService
{
    /// <summary>
    /// Shared by every JSON entry: output is indented and enums are written as their names rather
    /// than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task ExportAsync(DiagnosticExportRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DestinationPath))
            throw new ArgumentException("Destination is required.", nameof(request));

        // Resolving to a full path means GetDirectoryName yields a directory even for a bare
        // relative file name; it returns null only for a root path, which is rejected.
        var destination = Path.GetFullPath(request.DestinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("Invalid destination."));
        var final = destination;
        // The GUID suffix keeps concurrent exports to the same destination apart, and
        // FileMode.CreateNew throws rather than reuse an existing file.
        var temp = $"{final}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The archive must be disposed before the move because disposing writes the zip's
            // central directory, which is why File.Move sits after this using block.
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, useAsync: true))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Only the monitor count goes here; the full monitor list is written to
                // monitors.json.
                var info = new DiagnosticEnvironmentInfo(DateTimeOffset.UtcNow, request.ApplicationVersion, request.IsSimulation, System.Runtime.InteropServices.RuntimeInformation.OSDescription, System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(), System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(), System.Globalization.CultureInfo.CurrentCulture.Name, request.Monitors.Count);
                await WriteJsonAsync(archive, "environment.json", info, cancellationToken);
                await WriteJsonAsync(archive, "settings.json", request.Settings, cancellationToken);
                await WriteJsonAsync(archive, "monitors.json", request.Monitors, cancellationToken);
                await WriteJsonAsync(archive, "recent-diagnostics.json", request.RecentDiagnostics, cancellationToken);
                await WriteTextAsync(archive, "README.txt", "PrideRen diagnostic export", cancellationToken);
                AddFile(archive, request.ApplicationDataDirectory, "app.log", "app.log");
                var recent = Path.Combine(request.ApplicationDataDirectory, "Recent");
                if (Directory.Exists(recent))
                    foreach (var file in Directory.EnumerateFiles(recent, "settings.*.json", SearchOption.TopDirectoryOnly))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each snapshot keeps its file name under a recent-settings folder inside
                        // the zip.
                        archive.CreateEntryFromFile(file, $"recent-settings/{Path.GetFileName(file)}", CompressionLevel.Optimal);
                    }
            }
            // Overwriting lets a new export replace an earlier one at the same path.
            File.Move(temp, final, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static void AddFile(ZipArchive archive, string directory, string name, string entryName) { var path = Path.Combine(directory, name); if (File.Exists(path)) archive.CreateEntryFromFile(path, entryName, CompressionLevel.Optimal); }
    private static async Task WriteJsonAsync<T>(ZipArchive archive, string name, T value, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
    }
    private static async Task WriteTextAsync(ZipArchive archive, string name, string value, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync(value.AsMemory(), cancellationToken);
    }
}
