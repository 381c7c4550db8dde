using System.Windows;
using App.Settings;

namespace PrideRen.App.Views;

/// <summary>The brightness OSD: one bar per monitor (DataContext: the OsdMonitorEntry list).</summary>
public partial class OsdWindow : Window
{
    public OsdWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
    }

    /// <summary>Centered near the bottom of the primary work area, without taking focus.</summary>
    public void ShowNearBottom()
    {
        Show();
        UpdateLayout();
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
        Top = workArea.Bottom - ActualHeight - 48;
    }
}
