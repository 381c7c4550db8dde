/*
 * Tests the application picker against a stub list of running applications. Selecting a row whose
 * application already has an automation must raise a change for DuplicateAutomation with a value
 * set. Dismissing the conflict must raise that change again with the value cleared.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Tests.Program;

// The settings window's jobs that load without WPF. SettingsViewModel itself can't be built here:
// its constructor creates DispatcherTimers (WindowsBase).
public class SettingsJobTests
{
    /// <summary>
    /// Returns the given candidates. Its other members throw, so the picker must not call them in
    /// this test.
    /// </summary>
    private sealed class Running(params ApplicationCandidate[] candidates) : IApplicationProcessProvider
    {
        public ForegroundApplicationResolution ResolveForegroundApplication() => throw new NotSupportedException();
        public IReadOnlyList<ApplicationCandidate> GetRunningApplications() => candidates;
        public ApplicationCandidate DescribeExecutable(string executablePath) => throw new NotSupportedException();
    }

    [Fact]
    public void PickingAnApplicationWithARuleAnnouncesTheDuplicate()
    {
        var path = Path.Combine(Path.GetTempPath(), "notes", "notes.exe");
        var picker = new ApplicationPickerViewModel(
            new Running(new ApplicationCandidate(new ApplicationIdentity("notes.exe", path), "Notes")), _ => true, _ => new Automation());
        var seen = new List<(string?, bool)>();
        // Records each change together with whether DuplicateAutomation was null at that moment,
        // because the value read later could already be overwritten.
        picker.PropertyChanged += (_, e) => seen.Add((e.PropertyName, picker.DuplicateAutomation is null));

        picker.Select(picker.Rows[0]);
        Assert.Contains((nameof(picker.DuplicateAutomation), false), seen);
        seen.Clear();
        picker.DismissDuplicateConflict();
        Assert.Contains((nameof(picker.DuplicateAutomation), true), seen);
    }
}
