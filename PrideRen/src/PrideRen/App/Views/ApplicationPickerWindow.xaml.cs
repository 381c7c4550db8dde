/*
 * Code-behind for a modal application picker. The user clicks a process row or browses for an
 * executable, and the view model turns that choice into an outcome. A picked outcome closes the
 * dialog with a trigger, and an ambiguous one opens a scope window to narrow it down. TryPick
 * checks for duplicates against existing automations and, when cancelled with a duplicate to view,
 * selects that automation. TryPickExactPath turns duplicate checks off and asks for an exact path.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using App.Desktop;
using App.Settings;

namespace PrideRen.App.Views;

public partial class ApplicationPickerWindow
{
    private readonly ApplicationPickerViewModel _viewModel;

    internal static ApplicationPickerWindow CreateForQaRender(ApplicationPickerViewModel viewModel)
        => new(viewModel);

    private ApplicationPickerWindow(ApplicationPickerViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
        // Focus waits for Loaded so the search box is in the visual tree and can take keyboard
        // focus.
        Loaded += (_, _) => SearchBox.Focus();
    }

    public ApplicationAutomationTrigger? Result { get; private set; }
    public Guid? DuplicateAutomationId { get; private set; }

    internal static bool TryPick(
        AutomationsViewModel automations,
        Window owner,
        out ApplicationAutomationTrigger? trigger,
        Guid? excludeAutomationId = null,
        string? repickExecutableName = null)
    {
        // Both duplicate callbacks pass excludeAutomationId through, so the automation being
        // edited can be left out of its own duplicate check.
        var viewModel = new ApplicationPickerViewModel(automations.ProcessProvider,
            candidate => automations.IsDuplicateApplicationTrigger(candidate, excludeAutomationId),
            candidate => automations.FindDuplicateAutomation(candidate, excludeAutomationId),
            repickExecutableName);
        var window = new ApplicationPickerWindow(viewModel) { Owner = owner };
        var result = window.ShowDialog() == true;
        trigger = result ? window.Result : null;
        // A false result with a duplicate id set means the user chose to view an existing rule
        // rather than just cancelling.
        if (!result && window.DuplicateAutomationId is { } duplicateId) automations.SelectExistingApplicationRule(duplicateId);
        return result;
    }

    internal static bool TryPickExactPath(
        IApplicationProcessProvider processProvider,
        Window owner,
        out ApplicationAutomationTrigger? trigger)
    {
        // The duplicate predicate always returns false and the finder always returns null, so this
        // picker never reports duplicates.
        var viewModel = new ApplicationPickerViewModel(
            processProvider,
            _ => false,
            _ => null,
            repickExecutableName: null,
            requiresExactPath: true,
            allowsPackagedIdentity: true);
        var window = new ApplicationPickerWindow(viewModel) { Owner = owner };
        var result = window.ShowDialog() == true;
        trigger = result ? window.Result : null;
        return result;
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        // Rows carry their view model in Tag, and clicks from elements without one are ignored.
        if (sender is not FrameworkElement { Tag: ApplicationPickerRowViewModel member }) return;
        Handle(_viewModel.Select(member));
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localizer.Get("AppPickBrowse"),
            Filter = Localizer.Get("ExecutableFileFilter")
        };
        // Cancelling the file dialog leaves the picker open.
        if (dialog.ShowDialog(this) != true) return;
        Handle(_viewModel.Browse(dialog.FileName));
    }

    private void ViewDuplicate_Click(object sender, RoutedEventArgs e)
    {
        DuplicateAutomationId = _viewModel.DuplicateAutomation?.Id;
        // Setting DialogResult closes the window, and TryPick reads DuplicateAutomationId after
        // ShowDialog returns.
        DialogResult = false;
    }

    private void Handle(ApplicationSelectionOutcome outcome)
    {
        // Kinds other than Picked and Ambiguous have no case here, so the picker stays open with
        // no result.
        switch (outcome.Kind)
        {
            case ApplicationSelectionKind.Picked:
                Result = outcome.Trigger;
                DialogResult = true;
                break;
            case ApplicationSelectionKind.Ambiguous:
                // If the scope window returns neither a trigger nor a duplicate id, DialogResult
                // is not set and the picker stays open.
                if (ApplicationScopeWindow.TryPick(outcome.AmbiguousMembers!, _viewModel, this, out var picked, out var duplicateId))
                {
                    Result = picked;
                    DialogResult = true;
                }
                else if (duplicateId is { } existing)
                {
                    DuplicateAutomationId = existing;
                    DialogResult = false;
                }
                break;
        }
    }
}
