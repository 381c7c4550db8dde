/*
 * Tests PresetAssignmentSummary. Summarize sorts a preset's assignments into restorable,
 * stay-applied and ignored groups, and FormatList joins labels into one display string.
 */
using App.Desktop;
using PrideRen.Core.Models;
using CoreStrings = PrideRen.Core.Resources.Strings;

namespace PrideRen.Tests.App;

public class PresetSummaryTests
{
    [Fact]
    public void SortsAssignmentsIntoRestorableStayAppliedFamiliesAndIgnored()
    {
        var summary = PresetAssignmentSummary.Summarize(
        [
            new MonitorPowerAssignment(),
            new ScaleAssignment(),
            new ResolutionAssignment(),
            new ScaleAssignment(),
            new BrightnessAssignment(),
        ]);

        Assert.True(summary.HasRestorable);
        Assert.False(summary.HasIgnored);
        // The two scale assignments give one family key, and the keys follow this fixed order, not
        // the input order.
        Assert.Equal(new[] { nameof(CoreStrings.CanResolution), nameof(CoreStrings.CanScale), nameof(CoreStrings.IsMonitorPowerAssignment) },
            summary.StayAppliedFamilyKeys);
    }

    [Theory]
    [InlineData(0x10, false, true)]
    [InlineData(0x12, true, false)]
    public void ContinuousCode0x10IsIgnoredWhileOtherCodesRestore(byte code, bool restorable, bool ignored)
    {
        // Code 0x10 is the one that counts as ignored; 0x12 counts as restorable. Neither of them
        // counts as stay-applied.
        var summary = PresetAssignmentSummary.Summarize([new VcpContinuousAssignment { Code = code }]);

        Assert.Equal(restorable, summary.HasRestorable);
        Assert.Equal(ignored, summary.HasIgnored);
        Assert.False(summary.HasStayApplied);
    }

    [Fact]
    public void FormatListJoinsLabelsWithTheSeparatorAndTheLastWithAnd()
    {
        Assert.Equal(string.Empty, PresetAssignmentSummary.FormatList([]));
        Assert.Equal("a", PresetAssignmentSummary.FormatList(["a"]));
        // Empty input gives an empty string. With three labels, the first two are joined by
        // ListSeparator and the last by ListAnd.
        Assert.Equal($"a{CoreStrings.ListSeparator}b{CoreStrings.ListAnd}c", PresetAssignmentSummary.FormatList(["a", "b", "c"]));
    }
}
