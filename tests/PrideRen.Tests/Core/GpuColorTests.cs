/*
 * Tests the composite GPU color provider and the software gamma math. The composite asks its
 * providers in order and uses the first one that reports support, both to probe and to set
 * saturation. With no supported provider it keeps the last provider's diagnostic and refuses
 * writes. The gamma tests start from an evenly rising ramp and check which factors are accepted
 * and how they reshape it.
 */
using System.Collections.Immutable;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class GpuColorTests
{
    /// <summary>
    /// Records each call and reports either support or a "{name} absent" diagnostic, according to
    /// the supported flag.
    /// </summary>
    private sealed class FakeProvider(string name, bool supported) : IGpuColorProvider
    {
        public List<string> Calls { get; } = [];

        public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
        {
            Calls.Add("probe");
            return Task.FromResult(new GpuColorCapability(supported, name, 0, -50, 50, supported ? null : name + " absent"));
        }

        public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
        {
            Calls.Add($"set {percentage}");
            return Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Success, name));
        }
    }

    [Fact]
    public async Task The_first_supported_provider_probes_and_sets_saturation()
    {
        var absent = new FakeProvider("first", supported: false);
        var present = new FakeProvider("second", supported: true);
        var later = new FakeProvider("third", supported: true);
        var composite = new CompositeGpuColorProvider([absent, present, later]);
        var target = Snapshots.Monitor("mon_a");

        var capability = await composite.ProbeAsync(target);
        var result = await composite.SetSaturationAsync(target, 70);

        Assert.Equal(("second", 50u), (capability.ProviderName, capability.Percentage));
        Assert.Equal("second", result.Message);
        // The supported provider is probed twice, once for ProbeAsync and again during
        // SetSaturationAsync before the write. The third provider is never reached.
        Assert.Equal(["probe", "probe", "set 70"], present.Calls);
        Assert.Empty(later.Calls);
    }

    [Fact]
    public async Task Without_a_supported_provider_the_last_reason_is_kept_and_writes_are_unsupported()
    {
        var target = Snapshots.Monitor("mon_a");
        var composite = new CompositeGpuColorProvider([new FakeProvider("first", false), new FakeProvider("second", false)]);

        Assert.Equal("second absent", (await composite.ProbeAsync(target)).Diagnostic);
        // An empty provider list also probes as unsupported.
        Assert.False((await new CompositeGpuColorProvider([]).ProbeAsync(target)).IsSupported);
        Assert.Equal(MonitorOperationStatus.Unsupported, (await composite.SetSaturationAsync(target, 70)).Status);
    }

    private static SoftwareGammaRamp Linear()
    {
        // Each sample is its index times 257; for example, sample 128 holds 32,896, about half of
        // full 16-bit scale.
        var channel = Enumerable.Range(0, SoftwareGammaRamp.SampleCount).Select(index => (ushort)(index * 257)).ToArray();
        return SoftwareGammaRamp.FromChannels(channel, channel, channel);
    }

    [Fact]
    public void A_gamma_factor_lifts_mid_tones_and_keeps_both_ends()
    {
        var baseline = Linear();

        Assert.True(SoftwareGammaMath.TryTransform(baseline, 1.6, out var ramp));

        Assert.True(ramp.IsValid);
        Assert.Equal((baseline.Red[0], baseline.Red[^1]), (ramp.Red[0], ramp.Red[^1]));
        // Sample 128 rises from about 50% of full scale to between 42,000 and 43,000, roughly 65%.
        Assert.InRange(ramp.Green[128], 42_000, 43_000);
        Assert.True(SoftwareGammaMath.TryTransform(baseline, 1.0, out var neutral));
        Assert.True(neutral.SameSamples(baseline));
        // Factors outside 1.0–1.6 are refused and leave the baseline.
        Assert.False(SoftwareGammaMath.TryTransform(baseline, 1.7, out var refused));
        // A refused factor hands back the baseline instance itself, not a copy.
        Assert.Same(baseline, refused);
        Assert.False(SoftwareGammaMath.IsValidFactor(double.NaN));
    }
}
