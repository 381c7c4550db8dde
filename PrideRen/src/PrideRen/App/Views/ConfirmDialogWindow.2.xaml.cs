/*
 * Shows a themed modal yes/no dialog with caller-supplied texts and returns true only when the
 * confirm button set DialogResult.
 */
using System.Windows;
using App.SingleInstance;

namespace PrideRen.App.Views;

public partial class ConfirmDialogWindow
{
    public ConfirmDialogWindow()
    {
        InitializeComponent();
        ThemeApplier.FollowSystemTheme(this);
    }

    internal static bool Ask(
        string title,
        string message,
        string confirmText,
        string cancelText,
        bool defaultToConfirm)
    {
        var dialog = new ConfirmDialogWindow();
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.ConfirmButton.Content = confirmText;
        dialog.CancelButton.Content = cancelText;

        // Exactly one button becomes the default, so Enter picks confirm or cancel according to
        // defaultToConfirm.
        if (defaultToConfirm)
        {
            dialog.ConfirmButton.IsDefault = true;
        }
        else
        {
            dialog.CancelButton.IsDefault = true;
        }

        return dialog.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
