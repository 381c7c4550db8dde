/*
 * Modal About dialog that applies the theme when built and shows a version line and a body text
 * supplied by the caller.
 */
using Adapters;
using App.SingleInstance;
using System.Windows;
using System.Windows.Documents;
using WinDocuments = System.Windows.Documents.TextRange;
using WinMessageBox = System.Windows.MessageBox;
using WinPlacement = System.Windows.WindowStartupLocation;
using WinControls = System.Windows.Controls;

namespace PrideRen.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        ThemeApplier.Apply(this);
    }

    internal static void Show(string version, string body)
    {
        AboutWindow window = new();
        // The version is placed into the localized AboutVersion format string.
        window.VersionText.Text = Localizer.TranslateFormat("AboutVersion", version);
        window.BodyText.Text = body;
        // ShowDialog blocks until the window closes, so Show returns only after the user dismisses
        // it.
        window.ShowDialog();
    }
}
