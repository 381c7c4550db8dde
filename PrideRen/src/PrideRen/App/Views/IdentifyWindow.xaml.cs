using System.Windows;
using System.Windows.Interop;
using App.Settings;

namespace PrideRen.App.Views;

/// <summary>What the identify overlay shows on one display: its Windows number and name.</summary>
internal sealed record IdentifyContent(string Number, string Name);

/// <summary>The identify overlay, shown near the top-left corner of one display.</summary>
public partial class IdentifyWindow : Window
{
    public IdentifyWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
    }

    /// <summary>The bounds are the screen's, in device pixels.</summary>
    public void ShowOn(string number, string name, System.Drawing.Rectangle bounds)
    {
        DataContext = new IdentifyContent(number, name);
        Show();
        NativeDisplay.MoveWindowToMonitor(new WindowInteropHelper(this).Handle,
            new MonitorWorkArea(bounds.Left + 48, bounds.Top + 48, bounds.Right, bounds.Bottom));
    }
}
