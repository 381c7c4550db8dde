/*
 * Tests DiagnosticExportService.ExportAsync, which writes a zip of environment, settings, monitor
 * snapshots, recent diagnostics and logs to a destination. Each test instance gets its own
 * temporary directory, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text.Json;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public sealed class DiagnosticExportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("diag").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Lays out a data folder with app.log, a settings copy under Recent whose name fits
    /// settings.*.json, and notes.txt, which the export must leave out.
    /// </summary>
    private DiagnosticExportRequest Request(string destination)
    {
        var data = Path.Combine(root, "data");
        Directory.CreateDirectory(Path.Combine(data, "Recent"));
        File.WriteAllText(Path.Combine(data, "app.log"), "log line");
        File.WriteAllText(Path.Combine(data, "Recent", "settings.20240101.json"), "{}");
        File.WriteAllText(Path.Combine(data, "Recent", "notes.txt"), "not exported");
        return new DiagnosticExportRequest(
            destination, "1.2.3", true, new AppSettings(),
            [Snapshots.Monitor("mon_one")],
            [new DiagnosticEntry(DateTimeOffset.UnixEpoch, "Area", "recent message")],
            data);
    }

    [Fact]
    public async Task ExportAsync_writes_a_zip_with_environment_settings_monitors_diagnostics_and_logs()
    {
        var destination = Path.Combine(root, "out", "diag.zip");

        await DiagnosticExportService.ExportAsync(Request(destination));

        using var zip = ZipFile.OpenRead(destination);
        // Names are sorted ordinally so write order does not matter. The Recent copy lands under
        // recent-settings/ and notes.txt is absent.
        Assert.Equal(
            ["README.txt", "app.log", "environment.json", "monitors.json", "recent-diagnostics.json", "recent-settings/settings.20240101.json", "settings.json"],
            zip.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
        using var environment = JsonDocument.Parse(Read(zip, "environment.json"));
        Assert.Equal(1, environment.RootElement.GetProperty("MonitorCount").GetInt32());
        Assert.True(environment.RootElement.GetProperty("IsSimulation").GetBoolean());
        // Enums are written by name.
        Assert.Contains("\"DdcCi\"", Read(zip, "monitors.json"));
        Assert.Contains("mon_one", Read(zip, "monitors.json"));
        Assert.Contains("recent message", Read(zip, "recent-diagnostics.json"));
        Assert.Equal("log line", Read(zip, "app.log"));
        // No .tmp file may remain next to the finished zip.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)!, "*.tmp"));
    }

    [Fact]
    public async Task A_cancelled_export_leaves_the_earlier_archive_and_no_side_file()
    {
        var destination = Path.Combine(root, "diag.zip");
        // The earlier content must survive a token that is already cancelled, and no .tmp file may
        // be left behind.
        File.WriteAllText(destination, "earlier export");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => DiagnosticExportService.ExportAsync(Request(destination), new CancellationToken(true)));

        Assert.Equal("earlier export", File.ReadAllText(destination));
        Assert.Empty(Directory.GetFiles(root, "*.tmp"));
    }

    [Fact]
    public async Task A_blank_destination_is_refused()
    {
        // A whitespace-only destination is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => DiagnosticExportService.ExportAsync(Request(" ")));
    }

    private static string Read(ZipArchive zip, string name)
    {
        // The ! lets a missing entry throw here, which fails the calling test.
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
