/*
 * Packs a diagnostic snapshot into a zip archive at a caller-chosen path. ExportAsync builds the
 * archive in a uniquely named temporary file beside the destination, then moves it over the
 * destination only after the archive is fully written and closed. The archive holds an environment
 * record, the serialized settings, the monitors, the recent diagnostics, a text note, the stored
 * settings file if it exists, and each top-level profile JSON file. WriteJsonAsync and
 * WriteTextAsync each write one entry and close it, and every JSON entry uses the shared Options.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public static class DiagnosticExportService
{
    /// <summary>
    /// Shared by every JSON entry: indented output, with enums written by name rather than by
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task ExportAsync(
        DiagnosticExportRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Whitespace-only paths are rejected as well as null or empty ones.
        if (string.IsNullOrWhiteSpace(request.DestinationPath))
        {
            throw new ArgumentException("A destination path is required.", nameof(request));
        }

        // Resolving to a full path lets GetDirectoryName find a parent even for a bare file name;
        // a root path has no parent and hits the throw below.
        var destinationPath = Path.GetFullPath(request.DestinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)
            ?? throw new InvalidOperationException("The destination directory could not be determined."));

        // The GUID suffix keeps concurrent exports to the same destination from sharing a
        // temporary file, and CreateNew throws rather than reuse an existing one.
        var temporaryPath = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                81920,
                true))
            {
                // Disposing the archive writes the zip central directory and, because leaveOpen is
                // false, also closes the file stream, so both are finished before the move.
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
                {
                    var environment = new DiagnosticEnvironmentInfo(
                        DateTimeOffset.UtcNow,
                        request.ApplicationVersion,
                        request.IsSimulation,
                        RuntimeInformation.OSDescription,
                        RuntimeInformation.FrameworkDescription,
                        RuntimeInformation.ProcessArchitecture.ToString(),
                        RuntimeInformation.OSArchitecture.ToString(),
                        CultureInfo.CurrentCulture.Name,
                        request.Monitors.Count);

                    await WriteJsonAsync(archive, "environment.json", environment, cancellationToken);
                    await WriteJsonAsync(archive, "settings.json", request.Settings, cancellationToken);
                    await WriteJsonAsync(archive, "monitors.json", request.Monitors, cancellationToken);
                    await WriteJsonAsync(archive, "diagnostics.json", request.RecentDiagnostics, cancellationToken);
                    await WriteTextAsync(archive, "ddc.txt", "DDC/CI details are included in monitors.json.", cancellationToken);

                    // The stored settings file gets its own entry name so it stays apart from the
                    // serialized settings written above.
                    AddFile(archive, request.ApplicationDataDirectory, "settings.json", "stored-settings.json");

                    var profilesDirectory = Path.Combine(request.ApplicationDataDirectory, "profiles");
                    if (Directory.Exists(profilesDirectory))
                    {
                        foreach (var profilePath in Directory.EnumerateFiles(profilesDirectory, "*.json", SearchOption.TopDirectoryOnly))
                        {
                            // Cancellation is checked between profile files; the exception falls
                            // through to the finally block, which removes the partial archive.
                            cancellationToken.ThrowIfCancellationRequested();
                            archive.CreateEntryFromFile(
                                profilePath,
                                "profiles/" + Path.GetFileName(profilePath),
                                CompressionLevel.Optimal);
                        }
                    }
                }
            }

            // Overwrite is true, so an existing destination file is replaced.
            File.Move(temporaryPath, destinationPath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this deletes only a partial
            // archive left by an exception.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A missing file is skipped silently, so the archive simply lacks that entry.
    /// </summary>
    private static void AddFile(ZipArchive archive, string directory, string fileName, string entryName)
    {
        var path = Path.Combine(directory, fileName);
        if (File.Exists(path))
        {
            archive.CreateEntryFromFile(path, entryName, CompressionLevel.Optimal);
        }
    }

    private static async Task WriteJsonAsync<T>(
        ZipArchive archive,
        string entryName,
        T value,
        CancellationToken cancellationToken)
    {
        // In Create mode only one entry can be open at a time, so each helper disposes its entry
        // stream before returning.
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken);
    }

    private static async Task WriteTextAsync(
        ZipArchive archive,
        string entryName,
        string content,
        CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        // UTF-8 without a byte order mark; the writer is disposed before the stream, which flushes
        // the text into the entry.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
    }
}
