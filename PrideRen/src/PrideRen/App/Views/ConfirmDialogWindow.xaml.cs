/*
 * A themed modal used either as a two-button confirmation that returns true only on confirm, or as
 * a one-button notice. Ask fills the texts and chooses which button Enter presses; Inform hides
 * Cancel and makes its single button both default and cancel, so Enter and Escape both close it.
 */
using System.Windows;
using App.Settings;

namespace PrideRen.App.Views;

public partial class ConfirmDialogWindow : Window
{
    public ConfirmDialogWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
    }

    internal static bool Ask(string title, string message, string confirmText, string cancelText, bool defaultToConfirm)
    {
        var dialog = new ConfirmDialogWindow();
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.ConfirmButton.Content = confirmText;
        dialog.CancelButton.Content = cancelText;

        // Decide which button is the Enter target for this call.
        if (defaultToConfirm)
        {
            // Only one of the two buttons is made default, so Enter has a single target.
            dialog.ConfirmButton.IsDefault = true;
        }
        else
        {
            dialog.CancelButton.IsDefault = true;
        }

        // Closing without a button leaves DialogResult null, which is reported as false.
        return dialog.ShowDialog() ?? false;
    }

    internal static void Inform(string title, string message, string okText)
    {
        var dialog = new ConfirmDialogWindow
        {
            TitleText = { Text = title },
            MessageText = { Text = message },
            CancelButton = { Visibility = Visibility.Collapsed },
            ConfirmButton = { Content = okText, IsDefault = true, IsCancel = true }
        };

        // The result is ignored because the notice offers only one outcome.
        dialog.ShowDialog();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
