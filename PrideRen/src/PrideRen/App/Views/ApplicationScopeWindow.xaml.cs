using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Adapters;
using App.SingleInstance;
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;

namespace PrideRen.App.Views;

public partial class ApplicationScopeWindow : Window
{
    private readonly ApplicationPickerViewModel _pickerViewModel;
    private readonly IReadOnlyList<ApplicationCandidate> _members;

    private ApplicationCandidate? _selectedSpecific;

    public ApplicationAutomationTrigger? Result { get; private set; }

    // Null unless a duplicate conflict resolved to "open the existing".
    public Guid? DuplicateAutomationId { get; private set; }

    private ApplicationScopeWindow(
        IReadOnlyList<ApplicationCandidate> members,
        ApplicationPickerViewModel pickerViewModel)
    {
        _members = members;
        _pickerViewModel = pickerViewModel;

        // Pre-resolve every bound string in code-behind so the remaining bindings are plain property
        // reads; the picker's conflict state is reached through DataContext.ViewModel.
        string executable = members[0].Identity.ExecutableName;
        DataContext = new Context
        {
            ExecutableNameTitle = $"« {executable} »",
            GenericLabel = Localizer.TranslateFormat("AppScopeAny", new object[] { executable }),
            Members = members
                .Where(member => member.Identity.ExecutablePath.Length > 0)
                .Select(member => new MemberOption(
                    member,
                    TruncateMiddle(member.Identity.ExecutablePath, maxChars: 46),
                    member.Identity.ExecutablePath))
                .ToArray(),
            ViewModel = pickerViewModel
        };
        InitializeComponent();
        ThemeApplier.Apply(this);
    }

    internal static ApplicationScopeWindow CreateForQaRender(
        IReadOnlyList<ApplicationCandidate> members,
        ApplicationPickerViewModel pickerViewModel)
    {
        return new ApplicationScopeWindow(members, pickerViewModel);
    }

    // True with Result set on confirm; false on cancel or after choosing to open the duplicate
    // already present, which is reported through DuplicateAutomationId.
    internal static bool TryPick(
        IReadOnlyList<ApplicationCandidate> members,
        ApplicationPickerViewModel pickerViewModel,
        Window owner,
        out ApplicationAutomationTrigger? trigger,
        out Guid? duplicateAutomationId)
    {
        var window = new ApplicationScopeWindow(members, pickerViewModel)
        {
            Owner = owner
        };
        bool accepted = window.ShowDialog() == true;
        // Result is read only when the dialog was accepted; DuplicateAutomationId is copied either
        // way, since it is set only on the path that returns false.
        trigger = accepted ? window.Result : null;
        duplicateAutomationId = window.DuplicateAutomationId;
        return accepted;
    }

    private void Generic_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the specific choice makes Continue fall back to the generic scope.
        _selectedSpecific = null;
        ClearStaleConflict();
    }

    private void Specific_Click(object sender, RoutedEventArgs e)
    {
        // A click whose Tag is not a MemberOption keeps the previous specific choice but still
        // clears the conflict.
        if (sender is FrameworkElement { Tag: MemberOption option })
        {
            _selectedSpecific = option.Candidate;
        }

        ClearStaleConflict();
    }

    // A duplicate conflict from a previous choice no longer describes the current selection, so
    // any selection change clears it and re-enables Continue.
    private void ClearStaleConflict()
    {
        _pickerViewModel.DismissDuplicateConflict();
        ContinueButton.IsEnabled = true;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // With no specific member chosen, the generic scope is resolved against every member,
        // including members whose empty path kept them off the list.
        ApplicationSelectionOutcome outcome = _selectedSpecific is { } specific
            ? _pickerViewModel.ResolveSpecific(specific)
            : _pickerViewModel.ResolveGeneric(_members);

        // Kinds other than Picked and Duplicate leave the dialog open and Continue enabled.
        switch (outcome.Kind)
        {
            case ApplicationSelectionKind.Picked:
                Result = outcome.Trigger;
                DialogResult = true;
                break;
            case ApplicationSelectionKind.Duplicate:
                // The view model now carries the conflict; Continue stays disabled until the
                // selection changes.
                ContinueButton.IsEnabled = false;
                break;
        }
    }

    private void ViewDuplicate_Click(object sender, RoutedEventArgs e)
    {
        // Null when the view model holds no duplicate, and the caller then sees a plain cancel.
        DuplicateAutomationId = _pickerViewModel.DuplicateAutomation?.Id;
        DialogResult = false;
    }

    private static string TruncateMiddle(string path, int maxChars)
    {
        if (path.Length <= maxChars)
        {
            return path;
        }

        // Head and tail each take half of what remains after the ellipsis; for maxChars 46 that is
        // 22 characters at each end, giving 45 characters in all.
        int headLength = (maxChars - 1) / 2;
        return path[..headLength] + "…" + path[^headLength..];
    }

    // One specific executable path per member; DisplayPath is the truncated UI copy, FullPath the
    // ToolTip copy.
    private sealed record MemberOption(
        ApplicationCandidate Candidate,
        string DisplayPath,
        string FullPath);

    private sealed class Context
    {
        public required string ExecutableNameTitle { get; init; }
        public required string GenericLabel { get; init; }
        public required IReadOnlyList<MemberOption> Members { get; init; }
        public required ApplicationPickerViewModel ViewModel { get; init; }
    }
}
