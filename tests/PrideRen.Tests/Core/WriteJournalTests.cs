/*
 * Checks that the recording decorators write to an InMemoryWriteJournal only when the wrapped
 * service reports success. Each entry is keyed by monitor and setting kind and tagged with the
 * origin pushed on WriteOriginContext at that moment. One test wraps FakeMonitors in
 * RecordingMonitorControlService. The other wraps a single fake standing in for all seven display
 * services, so every decorator is driven through one object whose Status decides each result.
 * Journal entries carry a running number, so the expected numbers show which writes were recorded
 * and in what order.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class WriteJournalTests
{
    /// <summary>Every display service at once, answering each write with Status.</summary>
    private sealed class FakeDisplayServices :
        IDisplayScaleService, IPrimaryDisplayService, IHdrService, IGpuColorProvider, ISoftwareGammaProvider,
        IDisplayRefreshRateService, IDisplayResolutionService
    {
        /// <summary>
        /// Changing Status mid-test switches every later write at once, which the second test uses
        /// to repeat the same writes as Skipped.
        /// </summary>
        public MonitorOperationStatus Status { get; set; } = MonitorOperationStatus.Success;

        private Task<MonitorOperationResult> Result(MonitorSnapshot target) =>
            Task.FromResult(new MonitorOperationResult(target.Identity.StableId, Status, ""));

        public Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> SetPrimaryAsync(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> SetFactorAsync(MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> RestoreBaselineAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> SetRefreshRateAsync(MonitorSnapshot target, double hertz, CancellationToken cancellationToken = default) => Result(target);
        public Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default) => Result(target);
        /// <summary>
        /// Probes throw; the decorators in these tests are driven only through their write methods.
        /// </summary>
        public Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        Task<GpuColorCapability> IGpuColorProvider.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken) => throw new NotSupportedException();
        Task<SoftwareGammaCapability> ISoftwareGammaProvider.ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_successful_monitor_write_is_journaled_with_the_origin_in_effect_and_a_failed_one_is_not()
    {
        var monitors = new FakeMonitors();
        var journal = new InMemoryWriteJournal();
        var control = new RecordingMonitorControlService(monitors, journal);

        // Writes inside this scope are journaled with Automation as their origin.
        using (WriteOriginContext.Push(WriteOrigin.Automation))
        {
            await control.SetBrightnessAsync("mon_a", 40);
            await control.SetFeatureAsync("mon_a", 0x12, 70);
        }

        // From here the fake fails every call, so none of the following writes should reach the
        // journal.
        monitors.Status = MonitorOperationStatus.Failed;
        // The failed write uses the upper-case id. The later "MON_A" lookup still returns the
        // earlier 40, so keys compare monitor ids without case and the failed 90 is not recorded.
        await control.SetBrightnessAsync("MON_A", 90);
        await control.SetInputAsync("mon_a", 0x11);
        await control.GetBrightnessAsync("mon_a");

        // Entry numbers 1 and 2 are the two successful writes in order, with nothing from the
        // failed ones.
        Assert.Equal(new WriteJournalEntry(1, 40u, WriteOrigin.Automation), journal.Last(new WriteKey("MON_A", SettingKind.Brightness)));
        Assert.Equal(new WriteJournalEntry(2, 70u, WriteOrigin.Automation), journal.Last(new WriteKey("mon_a", SettingKind.Vcp, 0x12)));
        // The feature code is part of the key: 0x12 is journaled, 0x10 is not.
        Assert.Null(journal.Last(new WriteKey("mon_a", SettingKind.Vcp, 0x10)));
        Assert.Null(journal.Last(new WriteKey("mon_a", SettingKind.Input)));
    }

    [Fact]
    public async Task Each_display_decorator_journals_its_own_key_and_value()
    {
        var inner = new FakeDisplayServices();
        var journal = new InMemoryWriteJournal();
        var target = Snapshots.Monitor("mon_a");

        async Task WriteAll()
        {
            // There are eight writes per run, numbered 1 to 8 in this order on the User pass.
            await new RecordingDisplayScaleService(inner, journal).SetScaleAsync(target, 125);
            await new RecordingPrimaryDisplayService(inner, journal).SetPrimaryAsync(target, [target]);
            await new RecordingHdrService(inner, journal).SetHdrEnabledAsync(target, true);
            await new RecordingGpuColorProvider(inner, journal).SetSaturationAsync(target, 60);
            await new RecordingDisplayRefreshRateService(inner, journal).SetRefreshRateAsync(target, 143.9);
            await new RecordingDisplayResolutionService(inner, journal).SetResolutionAsync(target, 2560, 1440);
            var gamma = new RecordingSoftwareGammaProvider(inner, journal);
            await gamma.SetFactorAsync(target, 1.3, optedIn: true);
            // Restoring the baseline journals the gamma factor as 1.0; as the eighth write it
            // becomes entry 8.
            await gamma.RestoreBaselineAsync(target);
        }

        using (WriteOriginContext.Push(WriteOrigin.User))
            await WriteAll();
        // Skipped results on the Layer pass must leave every User value in place, so none of the
        // asserts below see Layer.
        inner.Status = MonitorOperationStatus.Skipped;
        using (WriteOriginContext.Push(WriteOrigin.Layer))
            await WriteAll();

        object? Value(SettingKind kind) => journal.Last(new WriteKey("mon_a", kind))?.Value;
        Assert.Equal(125u, Value(SettingKind.Scale));
        // The primary display is journaled under one key that is not tied to a monitor, with the
        // chosen monitor's id as the value.
        Assert.Equal("mon_a", journal.Last(WriteKey.PrimaryDisplay)?.Value);
        Assert.Equal(true, Value(SettingKind.Hdr));
        Assert.Equal(60u, Value(SettingKind.Saturation));
        // The refresh rate is journaled as the double passed in, 143.9.
        Assert.Equal(143.9, Value(SettingKind.RefreshRate));
        Assert.Equal(new ScreenResolution(2560, 1440), Value(SettingKind.Resolution));
        Assert.Equal(new WriteJournalEntry(8, 1.0, WriteOrigin.User), journal.Last(new WriteKey("mon_a", SettingKind.SoftwareGamma)));
    }
}
