/*
 * Shows a modal list of schedule targets and lets the user pick one; clicking an available target
 * stores its element's Tag as the monitor id, flags acceptance and closes the dialog, and TryPick
 * then reports both.
 */
using System.Windows;
using System.Windows.Controls;
using App.SingleInstance;
using PrideRen.App.ViewModels;

namespace PrideRen.App.Views;

public partial class AutomationScheduleTargetWindow : Window
{
    private bool _accepted;
    private string? _monitorId;

    private AutomationScheduleTargetWindow(AutomationsViewModel viewModel)
        : this(viewModel.CreateScheduleTargets())
    {
    }

    internal AutomationScheduleTargetWindow(
        IReadOnlyList<ScheduleTargetOption> targets)
    {
        InitializeComponent();
        DataContext = targets;
        ThemeApplier.Apply(this);
    }

    internal static bool TryPick(
        AutomationsViewModel viewModel,
        Window owner,
        out string? monitorId)
    {
        var window = new AutomationScheduleTargetWindow(viewModel)
        {
            Owner = owner
        };
        window.ShowDialog();
        monitorId = window._monitorId;
        // Returns _accepted rather than ShowDialog's result, so closing the window any other way
        // yields false with monitorId null.
        return window._accepted;
    }

    private void Target_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // Clicks on targets not marked available are ignored and leave the dialog open.
        if (element.DataContext is not ScheduleTargetOption { IsAvailable: true })
        {
            return;
        }

        _monitorId = element.Tag as string;
        _accepted = true;
        DialogResult = true;
    }
}
