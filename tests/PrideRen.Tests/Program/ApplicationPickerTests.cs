/*
 * Exercises ApplicationPickerViewModel over a fixed list of running processes, where rows group
 * instances by display name. Selecting a row resolves to a picked trigger, an ambiguity between
 * installs, a duplicate of an existing automation, or an unsupported choice. The second and third
 * constructor arguments are the duplicate check on a trigger and the lookup of the automation it
 * clashes with.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Tests.Program;

public class ApplicationPickerTests
{
    private static readonly string EditorA = Path.Combine(Path.GetTempPath(), "a", "editor.exe");
    private static readonly string EditorB = Path.Combine(Path.GetTempPath(), "b", "editor.exe");
    private static readonly string Notes = Path.Combine(Path.GetTempPath(), "notes", "notes.exe");

    private sealed class Running(params ApplicationCandidate[] candidates) : IApplicationProcessProvider
    {
        public ForegroundApplicationResolution ResolveForegroundApplication() => throw new NotSupportedException();
        public IReadOnlyList<ApplicationCandidate> GetRunningApplications() => candidates;
        public ApplicationCandidate DescribeExecutable(string executablePath) => throw new NotSupportedException();
    }

    private static ApplicationCandidate App(string path, string name) => new(new ApplicationIdentity(Path.GetFileName(path), path), name);

    /// <summary>
    /// Notes appears twice at one path and Editor once at each of two paths; Notes is listed first,
    /// so the row order in the test shows sorting.
    /// </summary>
    private static readonly Running Processes = new(App(Notes, "Notes"), App(EditorA, "Editor"), App(EditorB, "Editor"), App(Notes, "Notes"));

    [Fact]
    public void GroupsInstancesByNameAndAsksWhichInstallWhenPathsDiffer()
    {
        var picker = new ApplicationPickerViewModel(Processes, _ => false, _ => null);

        // Rows come out in name order with one row per name, the two Notes instances collapsed
        // into one.
        Assert.Equal(["Editor", "Notes"], picker.Rows.Select(row => row.DisplayName));
        var ambiguous = picker.Select(picker.Rows[0]);
        Assert.Equal(ApplicationSelectionKind.Ambiguous, ambiguous.Kind);
        // Members keep the order in which the processes were listed.
        Assert.Equal([EditorA, EditorB], ambiguous.AmbiguousMembers!.Select(member => member.Identity.ExecutablePath));
        var picked = picker.Select(picker.Rows[1]);
        Assert.Equal(ApplicationSelectionKind.Picked, picked.Kind);
        // Instances that share one path resolve to a name-scoped trigger.
        Assert.Equal(ApplicationMatchMode.ExecutableName, picked.Trigger!.MatchMode);

        // Search matches part of the name without regard to case.
        picker.SearchText = "EDI";
        Assert.Equal("Editor", Assert.Single(picker.Rows).DisplayName);
    }

    [Fact]
    public void AnExactPathPickerRefusesTheNameScopeAndReportsADuplicate()
    {
        var existing = new Automation();
        var picker = new ApplicationPickerViewModel(Processes,
            trigger => trigger.ExecutablePath == Notes, _ => existing, requiresExactPath: true, allowsPackagedIdentity: true);

        // The name scope covers both Editor installs, which an exact-path picker refuses.
        var generic = picker.ResolveGeneric(picker.Rows[0].Members);
        Assert.Equal(ApplicationSelectionKind.Unsupported, generic.Kind);
        Assert.True(picker.HasUnsupportedSelection);

        // The duplicate check matches the Notes path, so the automation from the lookup is
        // reported as the clash.
        var duplicate = picker.Select(picker.Rows[1]);
        Assert.Equal(ApplicationSelectionKind.Duplicate, duplicate.Kind);
        Assert.Same(existing, picker.DuplicateAutomation);
        Assert.True(picker.HasDuplicateConflict);
        // The later selection clears the unsupported flag.
        Assert.False(picker.HasUnsupportedSelection);
    }
}
