/*
 * Tests the parts that application startup wires together. It covers how launch arguments are
 * parsed into StorageLayout, the command flags in Timeouts, the JSON stores for monitor snapshots,
 * software gamma state and settings, the gamma provider against a fake ramp device, and the update
 * check and heartbeat against a local HTTP server. Each test class instance works in its own
 * temporary directory, which Dispose deletes.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Adapters;
using App.SingleInstance;
using PrideRen.App.SystemServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.App;

// The jobs the App's start creates, through the classes it joins (the App class itself is WPF and
// can't load here).
public class StartupJobTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("prideren-startup-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void LaunchArgumentsChooseSimulationSafeModeVersionAndIsolation()
    {
        // The branding version comes as the prefix followed by a quoted "1.2.3", and the parsed
        // value has no quotes.
        var layout = StorageLayout.Parse([RalbevanPilotLaunchArguments.SimulationArgument, RalbevanPilotLaunchArguments.SafeModeArgument,
            RalbevanPilotLaunchArguments.BrandingVersionArgumentPrefix + "\"1.2.3\""]);
        Assert.True(layout.IsSimulationRequested && layout.IsSafeModeRequested);
        Assert.Equal("1.2.3", layout.BrandingVersion);
        // With these arguments, network features are off but legacy data is still migrated.
        Assert.False(layout.AllowsNetworkFeatures);
        Assert.True(layout.ShouldMigrateLegacyData);

        // The no-tray-icon argument alone gives an isolated layout: no network features, no legacy
        // startup migration, and gamma state kept under the layout's own root.
        var isolated = StorageLayout.Parse([RalbevanPilotLaunchArguments.NoTrayIconArgument]);
        Assert.False(isolated.AllowsNetworkFeatures || isolated.ShouldMigrateLegacyStartup);
        Assert.StartsWith(isolated.RootDirectory!, isolated.SoftwareGammaStatePath);
        Assert.True(StorageLayout.Parse([]).AllowsNetworkFeatures);
    }

    [Fact]
    public void QuitCommandRunsTheShutdownOnlyForItsOwnCommand()
    {
        var quits = 0;
        // TryRunInitialize runs the callback only for the exact InitializeCommand text; "settings"
        // returns false and runs nothing, so quits ends at 1.
        Assert.True(Timeouts.HasInitializeFlag([RalbevanPilotLaunchArguments.InitializeArgument]));
        Assert.False(Timeouts.TryRunInitialize("settings", () => quits++));
        Assert.True(Timeouts.TryRunInitialize(global::Resources.UiStrings.InitializeCommand(), () => quits++));
        Assert.Equal(1, quits);
        Assert.True(Timeouts.HasForwardedCommand([RalbevanPilotLaunchArguments.WaitForExitArgument]));
    }

    [Fact]
    public async Task SnapshotCacheKeepsTheLastMonitorsAndReadsAMalformedFileAsNone()
    {
        var path = Path.Combine(directory, "cache.json");
        // A fixed clock lets the stored timestamp be compared exactly.
        var savedAt = new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);
        var cache = new JsonMonitorSnapshotCache(path, () => savedAt);
        var snapshots = await Simulated(2).DetectAsync();

        await cache.SaveAsync(snapshots, default);
        // A second cache instance reads the file back, so the check covers what was written to
        // disk, not what is held in memory.
        var entry = await new JsonMonitorSnapshotCache(path).LoadAsync(default);

        Assert.Equal(savedAt, entry!.UpdatedAt);
        Assert.Equal(snapshots.Select(s => (s.Identity.StableId, s.Brightness)), entry.Snapshots.Select(s => (s.Identity.StableId, s.Brightness)));
        // Malformed JSON loads as null instead of throwing.
        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Null(await cache.LoadAsync(default));
    }

    [Fact]
    public async Task GammaStateRoundTripsAndAReadOnlyRunNeverWrites()
    {
        var path = Path.Combine(directory, "gamma.json");
        var store = new JsonSoftwareGammaStateStore(path);
        // Before any save there is no file, and that does not count as corrupt.
        Assert.False((await store.LoadAsync()).IsCorrupt);

        // Baseline and current ramps are both the evenly spaced ramp, with a last verified factor
        // of 1.2.
        var entry = new SoftwareGammaStateEntry(1, new SoftwareGammaStateContext("A", "", "", "", 0, "", 0, ""), Ramp(), Ramp(), 1.2);
        Assert.True(await store.SaveAsync(new SoftwareGammaStateDocument(1, [entry])));
        Assert.Equal(1.2, (await store.LoadAsync()).Document.Entries.Single().LastVerifiedFactor);
        Assert.True((await store.LoadAsync()).Document.Entries.Single().Baseline.SameSamples(Ramp()));

        // The read-only wrapper's save returns false and leaves the file alone, so the one entry
        // is still there.
        Assert.False(await new ReadOnlySoftwareGammaStateStore(store).SaveAsync(JsonSoftwareGammaStateStore.Empty));
        Assert.Single((await store.LoadAsync()).Document.Entries);
        await File.WriteAllTextAsync(path, "[");
        // A file that cannot be parsed is reported through IsCorrupt, not by an exception.
        Assert.True((await store.LoadAsync()).IsCorrupt);
    }

    [Fact]
    public async Task SoftwareGammaAppliesToTheBaselineVerifiesAndRestores()
    {
        var device = new FakeRampDevice(Ramp());
        var store = new JsonSoftwareGammaStateStore(Path.Combine(directory, "gamma.json"));
        var provider = new NvidiaSoftwareGammaProvider(store, null, device);
        var target = (await Simulated(1).DetectAsync())[0];

        // Without opt-in the request is Blocked.
        Assert.Equal(MonitorOperationStatus.Blocked, (await provider.SetFactorAsync(target, 1.4, optedIn: false)).Status);
        Assert.Equal(MonitorOperationStatus.Success, (await provider.SetFactorAsync(target, 1.4, optedIn: true)).Status);
        // Going from 1.4 to 1.2 starts from the stored baseline, not from the 1.4 ramp: the
        // expected ramp is the baseline transformed once by 1.2.
        Assert.Equal(MonitorOperationStatus.Success, (await provider.SetFactorAsync(target, 1.2, optedIn: true)).Status);
        SoftwareGammaMath.TryTransform(Ramp(), 1.2, out var expected);
        Assert.True(device.Ramp.SameSamples(expected));
        Assert.Equal(1.2, (await provider.ProbeAsync(target)).CurrentFactor);

        // Restoring writes the baseline back and removes the stored entry for this monitor.
        Assert.Equal(MonitorOperationStatus.Success, (await provider.RestoreBaselineAsync(target)).Status);
        Assert.True(device.Ramp.SameSamples(Ramp()));
        Assert.Empty((await store.LoadAsync()).Document.Entries);
    }

    [Fact]
    public async Task SoftwareGammaChangedBySomeoneElseIsReportedNotOverwritten()
    {
        var device = new FakeRampDevice(Ramp());
        var provider = new NvidiaSoftwareGammaProvider(new JsonSoftwareGammaStateStore(Path.Combine(directory, "gamma.json")), null, device);
        var target = (await Simulated(1).DetectAsync())[0];
        await provider.SetFactorAsync(target, 1.3, optedIn: true);

        SoftwareGammaMath.TryTransform(Ramp(), 1.5, out var foreign);
        // Another program's change is simulated by putting a 1.5 ramp on the device directly.
        device.Ramp = foreign;

        Assert.Equal(SoftwareGammaUnavailableReason.ExternalChange, (await provider.ProbeAsync(target)).UnavailableReason);
        // Because the device no longer matches what the provider wrote, the new write is refused
        // and the other program's ramp stays in place.
        Assert.Equal(MonitorOperationStatus.Blocked, (await provider.SetFactorAsync(target, 1.1, optedIn: true)).Status);
        Assert.True(device.Ramp.SameSamples(foreign));
    }

    [Fact]
    public async Task UpdateCheckReadsTheManifestFromTheConfiguredHostOnly()
    {
        // The server returns this manifest for every path; the links inside it are not requested
        // here.
        using var server = new FakeServer(_ => (200, """
            { "manifestVersion": 1, "version": "9.0.0", "pageUrl": "https://prideren.example/download.html",
              "installer": { "fileName": "PrideRen-v9.0.0-Setup-win-x64.exe", "url": "https://downloads.prideren.example/9.0.0/PrideRen-v9.0.0-Setup-win-x64.exe" },
              "portable": { "fileName": "MellaRo-portable.zip", "url": "https://downloads.prideren.example/9.0.0/MellaRo-portable.zip" },
              "checksumUrl": "https://downloads.prideren.example/9.0.0/SHA256SUMS.json" }
            """));
        var service = new UpdateCheckService();

        var update = await service.CheckForUpdateAsync(new Version(1, 0, 0), new TestLog(), server.Address);

        Assert.Equal("9.0.0", update!.Version);
        // Exactly one request went to the configured host, for the manifest file name at the root.
        Assert.Equal("/" + ManifestReader.ManifestFileName, server.Paths.Single());
        // With no host the check returns null and sends nothing, so the server still has one
        // recorded path.
        Assert.Null(await service.CheckForUpdateAsync(new Version(1, 0, 0), new TestLog(), null));
        Assert.Single(server.Paths);
    }

    [Fact]
    public async Task HeartbeatIsSentOncePerDayAndRecordedOnlyWhenAccepted()
    {
        // The reply lambda captures status, so changing it later changes the next response.
        var status = 500;
        using var server = new FakeServer(_ => (status, string.Empty));
        var settings = new AppSettings { UpdateServerUrl = server.Address };
        var saves = 0;
        // The clock is fixed at 2024-12-30, which falls in ISO week 2025-W01, as the week
        // assertion below shows.
        var checker = new UpdateChecker(null, () => new DateTimeOffset(2024, 12, 30, 10, 0, 0, TimeSpan.Zero));
        Task Save() { saves++; return Task.CompletedTask; }

        // A 500 response returns false and records no heartbeat date.
        Assert.False(await checker.SendHeartbeatAsync(settings, new Version(1, 2, 3), DistributionChannel.Installed, Save, null, default));
        Assert.Null(settings.LastAnonymousHeartbeatDateUtc);

        status = 200;
        Assert.True(await checker.SendHeartbeatAsync(settings, new Version(1, 2, 3), DistributionChannel.Installed, Save, null, default));
        // The accepted heartbeat is the first of its week, so its body marks newWeek as true.
        Assert.Contains("\"newWeek\":true", server.Bodies[^1]);
        Assert.Equal(("2024-12-30", "2025-W01", "2024-12", "1.2.3"), (settings.LastAnonymousHeartbeatDateUtc, settings.LastAnonymousHeartbeatWeekUtc, settings.LastAnonymousHeartbeatMonthUtc, settings.LastAnonymousHeartbeatVersion));
        // A second call on the same day sends nothing, so there are two requests in all (the
        // rejected one and the accepted one) and a single save.
        Assert.False(await checker.SendHeartbeatAsync(settings, new Version(1, 2, 3), DistributionChannel.Installed, Save, null, default));
        Assert.Equal((2, 1), (server.Paths.Count, saves));

        settings.SendAnonymousUsageStats = false;
        // With usage stats turned off, nothing is sent even for a new version.
        Assert.False(await checker.SendHeartbeatAsync(settings, new Version(1, 3, 0), DistributionChannel.Installed, Save, null, default));
        Assert.Equal(2, server.Paths.Count);
    }

    [Fact]
    public async Task SettingsLoadReportsAnUnreadableFileAndImportDropsLaunchConsent()
    {
        var path = Path.Combine(directory, "settings.json");
        var store = new JsonSettingsStore(path);
        await store.SaveAsync(new AppSettings { ChillBrightnessPercent = 40 });
        await store.SaveAsync(new AppSettings { ChillBrightnessPercent = 45 });
        await File.WriteAllTextAsync(path, "{");

        // After two saves the main file is corrupted, and loading gives 40, the value from the
        // earlier save, with a diagnostic naming the file.
        Assert.Equal(40u, (await store.LoadAsync()).ChillBrightnessPercent);
        Assert.Contains(path, store.LastLoadDiagnostics.Single());

        var exported = new AppSettings { Version = 10 };
        exported.Presets.Add(new Preset { WindowPlacements = [new WindowPlacement { LaunchIfMissing = true }] });
        // Importing the exported version-10 settings gives one warning.
        var imported = JsonSettingsStore.DeserializeSettings(System.Text.Json.JsonSerializer.Serialize(exported, JsonSettingsStore.SerializerOptions), out var warnings)!;
        // After the import, ClearImportedWindowLaunchConsent turns off each window's
        // launch-if-missing flag, as the assertion below checks.
        JsonSettingsStore.ClearImportedWindowLaunchConsent(imported);

        Assert.Single(warnings);
        Assert.False(imported.Presets.Single().WindowPlacements.Single().LaunchIfMissing);
    }

    /// <summary>
    /// Only the monitor count varies; the other arguments are the same in every call.
    /// </summary>
    private static SimulatedMonitorService Simulated(int count) =>
        new(false, null, false, false, count, false, null);

    /// <summary>
    /// Each call builds a new evenly spaced ramp (i * 257) that all three channels share.
    /// </summary>
    private static SoftwareGammaRamp Ramp()
    {
        var channel = Enumerable.Range(0, SoftwareGammaRamp.SampleCount).Select(i => (ushort)(i * 257)).ToImmutableArray();
        return new SoftwareGammaRamp(channel, channel, channel);
    }

    /// <summary>
    /// Unlike the name-checked device, this one answers any device name, and its Ramp setter lets a
    /// test change the ramp from outside.
    /// </summary>
    private sealed class FakeRampDevice(SoftwareGammaRamp ramp) : IGammaRampDevice
    {
        public SoftwareGammaRamp Ramp { get; set; } = ramp;

        public SoftwareGammaRamp? Read(string deviceName) => Ramp;

        public bool Write(string deviceName, SoftwareGammaRamp ramp)
        {
            Ramp = ramp;
            return true;
        }
    }

    /// <summary>An HTTP server on the loopback address that answers every request with the reply given.</summary>
    private sealed class FakeServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public FakeServer(Func<string, (int Status, string Body)> reply)
        {
            // Binding to port 0 lets the system choose a free port; the probe is stopped so the
            // HttpListener can use that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}/";
            // HttpListener prefixes must end in "/", as this address does.
            listener.Prefixes.Add(Address);
            listener.Start();
            // The request loop runs in the background; once Close is called, GetContextAsync
            // throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    using var reader = new StreamReader(context.Request.InputStream);
                    var body = await reader.ReadToEndAsync();
                    // The path and body are recorded under a lock before the reply is sent, so
                    // once a client call returns, the test sees the request.
                    lock (Paths) { Paths.Add(context.Request.Url!.AbsolutePath); Bodies.Add(body); }
                    var (status, text) = reply(context.Request.Url!.AbsolutePath);
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(text);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string Address { get; }

        public List<string> Paths { get; } = [];

        public List<string> Bodies { get; } = [];

        public void Dispose() => listener.Close();
    }
}
