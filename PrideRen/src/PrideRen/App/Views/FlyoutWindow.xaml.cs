using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using App.Settings;
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;

namespace PrideRen.App.Views;

/// <summary>
/// The quick panel over the notification area (hidden again when it loses focus while AutoHide is
/// on), or a plain window when the program is launched on its own.
/// </summary>
public partial class FlyoutWindow : Window
{
    private bool closingForExit;

    public FlyoutWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
        Deactivated += (_, _) =>
        {
            if (AutoHide)
            {
                Hide();
            }
        };
    }

    public bool AutoHide { get; set; } = true;

    /// <summary>
    /// How far the sync toggle moved on screen, in device-independent pixels, the last time it
    /// was toggled through ToggleBrightnessSyncForQa (the sync slider opens or closes below it).
    /// </summary>
    public double LastBrightnessSyncAnchorDelta { get; private set; }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    /// <summary>Bottom-right of the work area, where the notification area is.</summary>
    public void ShowNearNotificationArea()
    {
        NativeDisplay.SetBottomRight(this);
        Show();
        UpdateLayout();
        NativeDisplay.SetBottomRight(this);
        Activate();
    }

    public void ShowAsLaunchedWindow()
    {
        AutoHide = false;
        ShowInTaskbar = true;
        Show();
        UpdateLayout();
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
        Top = workArea.Top + (workArea.Height - ActualHeight) / 2;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    public void ToggleBrightnessSyncForQa()
    {
        UpdateLayout();
        var before = BrightnessSyncToggle.TranslatePoint(new Point(), this).Y + Top;
        ViewModel?.ToggleBrightnessSyncCommand.Execute(null);
        UpdateLayout();
        LastBrightnessSyncAnchorDelta = BrightnessSyncToggle.TranslatePoint(new Point(), this).Y + Top - before;
    }

    internal void CloseForExit()
    {
        closingForExit = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!closingForExit)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    private void DisplayScale_Arm(object sender, EventArgs e) => ((sender as FrameworkElement)?.DataContext as MonitorItemViewModel)?.ArmDisplayScaleInput();

    private void RefreshRate_Arm(object sender, EventArgs e) => ((sender as FrameworkElement)?.DataContext as MonitorItemViewModel)?.ArmRefreshRateInput();

    private void Resolution_Arm(object sender, EventArgs e) => ((sender as FrameworkElement)?.DataContext as MonitorItemViewModel)?.ArmResolutionInput();

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Preset preset } && ViewModel is { } viewModel)
        {
            _ = viewModel.ApplyPresetAsync(preset, WriteOrigin.User);
        }
    }

    private void SetPrimary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: MonitorItemViewModel monitor } && ViewModel is { } viewModel)
        {
            _ = viewModel.SetPrimaryDisplayAsync(monitor);
        }
    }

    private void DisableInWindows_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: MonitorItemViewModel monitor } && ViewModel is { } viewModel)
        {
            _ = viewModel.DisableWindowsDisplayAsync(monitor);
        }
    }
}
