/*
 * Modal about dialog that shows a body text and an optional localized version line, themed once
 * the window is ready.
 */
using System.Windows;
using App.Desktop;
using App.Settings;

namespace PrideRen.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
    }

    internal static void Show(string version, string body)
    {
        var window = new AboutWindow();
        window.ApplyVersion(version);
        window.BodyText.Text = body;
        window.ShowDialog();
    }

    internal void ApplyVersion(string version)
    {
        // A null, empty or whitespace version collapses the version line instead of showing an
        // empty formatted label.
        if (string.IsNullOrWhiteSpace(version))
        {
            VersionText.Text = string.Empty;
            VersionText.Visibility = Visibility.Collapsed;
            return;
        }

        VersionText.Text = Localizer.Get("AboutVersion", version);
        VersionText.Visibility = Visibility.Visible;
    }
}
