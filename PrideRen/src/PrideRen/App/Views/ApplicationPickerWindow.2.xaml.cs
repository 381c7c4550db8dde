/*
 * Modal dialog for choosing the application that triggers an automation. The user clicks a listed
 * row or browses to an .exe, the view model turns that into an outcome, and Handle closes the
 * dialog with a result. An ambiguous outcome opens ApplicationScopeWindow to narrow the choice.
 * When the pick matches an existing automation, the dialog closes as cancelled but keeps
 * DuplicateAutomationId, and TryPick then asks the automations view model to select that rule.
 */
using Adapters;
using App.SingleInstance;
using PrideRen.Core.Models;
using PrideRen.App.ViewModels;
using Microsoft.Win32;
using System;
using TextInput = System.Windows.Input;
using System.Windows;

namespace PrideRen.App.Views;

public partial class ApplicationPickerWindow : Window
{
    private readonly ApplicationPickerViewModel m_viewModel;

    /// <summary>
    /// Set only just before the dialog closes with DialogResult true.
    /// </summary>
    public ApplicationAutomationTrigger? Result { get; private set; }

    /// <summary>Listed automation id when the picked app is already covered.</summary>
    public Guid? DuplicateAutomationId { get; private set; }

    private ApplicationPickerWindow(ApplicationPickerViewModel viewModel)
    {
        m_viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        ThemeApplier.Apply(this);
        // Focus moves to the search box once loaded so the user can type at once.
        Loaded += (_, _) => SearchBox.Focus();
    }

    internal static ApplicationPickerWindow CreateForQaRender(ApplicationPickerViewModel viewModel) => new(viewModel);

    /// <summary>Shows the picker; when accepted, the chosen application rule is returned in <paramref name="trigger"/>.</summary>
    internal static bool TryPick(AutomationsViewModel automations, Window owner, out ApplicationAutomationTrigger? trigger, Guid? excludeAutomationId = null, string? repickExecutableName = null)
    {
        // Both duplicate callbacks pass excludeAutomationId, so that automation is never reported
        // as a duplicate of itself.
        ApplicationPickerWindow dialog = new(
            new ApplicationPickerViewModel(automations.ProcessProvider, candidate => automations.HasDuplicateApplicationTrigger(candidate, excludeAutomationId), candidate => automations.FindDuplicateAutomation(candidate, excludeAutomationId), repickExecutableName))
        {
            Owner = owner
        };
        bool accepted = dialog.ShowDialog() == true;
        trigger = accepted ? dialog.Result : null;
        // A plain cancel changes nothing; a cancel that recorded a duplicate id selects that
        // existing rule instead.
        if (!accepted && dialog.DuplicateAutomationId is { } guid)
        {
            automations.SelectExistingApplicationRule(guid);
        }
        return accepted;
    }

    private void OnRowClick(object sender, RoutedEventArgs e)
    {
        // Rows carry their view model in Tag; clicks from any other element are ignored.
        if (sender is not FrameworkElement { Tag: ApplicationPickerRowViewModel row })
        {
            return;
        }
        Handle(m_viewModel.Select(row));
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = Localizer.Translate("AppPickBrowse"),
            Filter = "Executable (*.exe)|*.exe"
        };
        // Cancelling the file dialog leaves the picker open and unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        Handle(m_viewModel.Browse(dialog.FileName));
    }

    private void OnViewDuplicateClick(object sender, RoutedEventArgs e)
    {
        DuplicateAutomationId = m_viewModel.DuplicateAutomation?.Id;
        // Setting DialogResult closes the dialog; false makes TryPick return false and then select
        // the duplicate.
        DialogResult = false;
    }

    private void Handle(ApplicationSelectionOutcome outcome)
    {
        // Any outcome kind other than Picked or Ambiguous leaves the dialog open.
        switch (outcome.Kind)
        {
            case ApplicationSelectionKind.Picked:
                Result = outcome.Trigger;
                DialogResult = true;
                break;
            case ApplicationSelectionKind.Ambiguous:
                // If the scope dialog is declined with no duplicate, neither branch runs and the
                // picker stays open for another choice.
                if (ApplicationScopeWindow.TryPick(outcome.AmbiguousMembers, m_viewModel, this, out ApplicationAutomationTrigger? scoped, out Guid? duplicate))
                {
                    Result = scoped;
                    DialogResult = true;
                }
                else if (duplicate is Guid guid)
                {
                    DuplicateAutomationId = guid;
                    DialogResult = false;
                }
                break;
        }
    }
}
