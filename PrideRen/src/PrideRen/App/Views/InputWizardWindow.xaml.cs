using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using App.Settings;
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;

namespace PrideRen.App.Views;

/// <summary>
/// Hosts the input wizard of one display. Closing it, by Finish or the close box, restores any
/// input a test left pending.
/// </summary>
public partial class InputWizardWindow : Window
{
    private readonly InputWizardViewModel _viewModel;

    private InputWizardWindow(InputWizardViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
        viewModel.RequestClose += (_, _) => Close();
        Closing += OnClosing;
    }

    internal static void Show(
        MonitorEditorViewModel editor,
        MonitorItemViewModel? liveMonitor,
        IMonitorControlService control,
        Action<string> status)
    {
        InputWizardWindow? window = null;
        var viewModel = new InputWizardViewModel(
            editor,
            liveMonitor,
            control,
            status,
            ensureWizardVisibleAwayFromTestedScreen: () => window?.MoveOffDisplay(editor.DeviceName) ?? false);
        window = new InputWizardWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive),
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Moves the wizard to another screen when it sits on the display under test, so it stays
    /// visible after that display switches away. True when it was moved.
    /// </summary>
    private bool MoveOffDisplay(string testedDeviceName)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
            return false;

        var current = System.Windows.Forms.Screen.FromHandle(handle);
        if (!string.Equals(current.DeviceName, testedDeviceName, StringComparison.OrdinalIgnoreCase))
            return false;

        var other = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(screen =>
            !string.Equals(screen.DeviceName, testedDeviceName, StringComparison.OrdinalIgnoreCase));
        if (other is null || PresentationSource.FromVisual(this)?.CompositionTarget is not { } target)
            return false;

        // Screen areas are in pixels; the window is placed in device-independent units.
        var area = other.WorkingArea;
        var topLeft = target.TransformFromDevice.Transform(new System.Windows.Point(area.Left, area.Top));
        var size = target.TransformFromDevice.Transform(new System.Windows.Point(area.Width, area.Height));
        Left = topLeft.X + Math.Max(0, (size.X - ActualWidth) / 2);
        Top = topLeft.Y + Math.Max(0, (size.Y - ActualHeight) / 2);
        return true;
    }

    private void OnClosing(object? sender, CancelEventArgs e) => _ = _viewModel.RestoreAllPendingAsync();
}
