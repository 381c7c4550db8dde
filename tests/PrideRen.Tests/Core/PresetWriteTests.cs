/*
 * Checks that preset writes and the diagnostics export reach their targets when the real services
 * are put together. One SimulatedMonitorService instance is handed to PresetService in every role
 * a test needs, so a value an apply writes can be read back from that same instance, either
 * through a probe or through the apply result. The export test runs the log and StorageLayout
 * against a temporary directory for each test, then opens the resulting zip to find the logged
 * line.
 */
using System.IO.Compression;
using Adapters;
using PrideRen.App.SystemServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

// Writes as the program joins them: the preset service over the simulated monitors (which also
// stand in for the primary display service and the gamma provider), and the diagnostics export
// over the program's log. Selecting the displays a preset turns on sits in MainViewModel's preset
// apply, which reaches Application.Current and can't load here.
public sealed class PresetWriteTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own
    /// directory, which Dispose deletes with all its contents.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("prideren-writes-").FullName;
    private readonly SimulatedMonitorService monitors = new(false, null, false, false, 2, false, null);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public async Task A_presets_software_gamma_is_written_through_the_gamma_provider()
    {
        var service = new PresetService(monitors, monitors, softwareGammaProvider: monitors);
        var preset = new Preset { Assignments = { new GammaAssignment { Target = new DisplaysTarget { DisplayIds = ["SIM-02"] }, Factor = 1.3 } } };

        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        Assert.Equal(PresetApplicationStatus.Success, result.Status);
        // Index 1 is taken to be SIM-02, the display the preset targets. Probing through the same
        // instance shows the factor the apply wrote.
        var target = (await monitors.DetectAsync())[1];
        Assert.Equal(1.3, (await ((ISoftwareGammaProvider)monitors).ProbeAsync(target)).CurrentFactor);
    }

    [Fact]
    public async Task A_preset_that_makes_a_display_primary_reports_the_primary_display_result()
    {
        var service = new PresetService(monitors, monitors, primaryDisplayService: monitors);
        var preset = new Preset { Assignments = { new PrimaryDisplayAssignment { Target = new DisplaysTarget { DisplayIds = ["SIM-02"] } } } };

        var result = await service.ApplyAsync(preset, delayMilliseconds: 0);

        Assert.True(result.PrimaryDisplayResult!.WasApplied);
        Assert.Equal("SIM-02", result.PrimaryDisplayResult.MonitorId);
    }

    [Fact]
    public async Task The_diagnostics_zip_holds_the_line_the_programs_log_wrote()
    {
        var layout = StorageLayout.FromArguments([RalbevanPilotLaunchArguments.NoTrayIconArgument], _ => null, () => directory);
        // The log writes app.log into the layout's log directory, which is the file the export has
        // to pick up.
        new RotatingFileLog(layout.LogDirectory).Information("Area", "a logged line");
        var destination = Path.Combine(directory, "diagnostics.zip");

        // The export is given only the settings directory, not the log directory. The assertion
        // below therefore holds only if the export finds the log starting from there.
        await DiagnosticExportService.ExportAsync(new DiagnosticExportRequest(
            destination, "1.0.0", false, new AppSettings(), [], [], Path.GetDirectoryName(layout.GetSettingsFilePath)!));

        using var zip = ZipFile.OpenRead(destination);
        using var log = new StreamReader(zip.GetEntry("app.log")!.Open());
        Assert.Contains("a logged line", log.ReadToEnd());
        // With no arguments, the layout keeps the log in the settings file's own directory.
        var standard = StorageLayout.Parse([]);
        Assert.Equal(Path.GetDirectoryName(standard.GetSettingsFilePath), standard.LogDirectory);
    }
}
