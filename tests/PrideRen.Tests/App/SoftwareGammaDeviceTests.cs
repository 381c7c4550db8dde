/*
 * Tests that NvidiaSoftwareGammaProvider finds the display's ramp device through the monitor's
 * route key, reads the current ramp there, and writes back that ramp transformed by the requested
 * factor.
 */
using PrideRen.App.SystemServices;
using PrideRen.Core.Models;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.App;

// The software gamma provider with the display's GDI device faked: it answers only to its GDI name.
public class SoftwareGammaDeviceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose deletes with its
    /// contents.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("prideren-gamma-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public async Task TheRampIsReadAndWrittenOnTheDisplaysGdiDevice()
    {
        var device = new GdiDevice(@"\\.\DISPLAY2");
        var provider = new NvidiaSoftwareGammaProvider(new JsonSoftwareGammaStateStore(Path.Combine(directory, "gamma.json")), null, device);

        // The route key matches the fake's name; under any other name, Read returns null and Write
        // returns false.
        var result = await provider.SetFactorAsync(Snapshots.Monitor("A", routeKey: @"\\.\DISPLAY2"), 1.2, optedIn: true);

        Assert.Equal(MonitorOperationStatus.Success, result.Status);
        // The expected ramp is the device's starting ramp transformed by 1.2, so a match means the
        // provider transformed what it read and wrote it to this device.
        SoftwareGammaMath.TryTransform(GdiDevice.Linear, 1.2, out var expected);
        Assert.True(device.Ramp.SameSamples(expected));
    }

    private sealed class GdiDevice(string name) : IGammaRampDevice
    {
        /// <summary>
        /// Sample i holds i * 257 (0, 257, 514, ...), evenly spaced values, and all three channels
        /// share it.
        /// </summary>
        private static readonly ushort[] Channel = Enumerable.Range(0, SoftwareGammaRamp.SampleCount).Select(i => (ushort)(i * 257)).ToArray();

        public static readonly SoftwareGammaRamp Linear = SoftwareGammaRamp.FromChannels(Channel, Channel, Channel);

        public SoftwareGammaRamp Ramp { get; private set; } = Linear;

        public SoftwareGammaRamp? Read(string deviceName) => deviceName == name ? Ramp : null;

        public bool Write(string deviceName, SoftwareGammaRamp ramp)
        {
            // The ramp is stored only for the matching name, and the result tells whether the name
            // matched.
            if (deviceName == name) Ramp = ramp;
            return deviceName == name;
        }
    }
}
