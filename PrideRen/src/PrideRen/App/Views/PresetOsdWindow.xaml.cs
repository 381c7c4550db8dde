/*
 * A small notice window that reports the result of applying a preset: ShowNotice fills in the
 * preset name and caption, then picks an icon and three theme brush keys from the status. It also
 * shows a colored dot when colorHex parses as a color, and hides the dot otherwise. The
 * constructor applies the theme and places the window through NativeDisplay. ShowNotice places it
 * again after the content changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using App.Settings;
using PrideRen.Core.Models;

namespace PrideRen.App.Views
{
    public partial class PresetOsdWindow : Window
    {
        public PresetOsdWindow()
        {
            InitializeComponent();
            ThemeManager.ApplyWhenReady(this);
            NativeDisplay.SetBottomRight(this);
            // The placement is repeated once the window is ready, with the same argument 70 that
            // ShowNotice uses, so this later call settles the position.
            NativeDisplay.RunWhenReady(this, () => NativeDisplay.SetBottomRight(this, 70));
        }

        public void ShowNotice(string presetName, string caption, PresetApplicationStatus status, string? colorHex = null)
        {
            // Any status other than Success or PartialSuccess, including values added later, gets the
            // failure look.
            var (icon, iconBrush, badgeBrush, captionBrush) = status switch
            {
                PresetApplicationStatus.Success => ("✓", "AccentBrush", "AccentSoftBrush", "AccentBrush"),
                PresetApplicationStatus.PartialSuccess => ("!", "WarningBrush", "WarningSoftBrush", "WarningBrush"),
                _ => ("×", "DangerBrush", "DangerSoftBrush", "DangerTextBrush"),
            };

            TitleText.Text = presetName;
            CaptionText.Text = caption;
            StatusIcon.Text = icon;
            // SetResourceReference binds to the resource key instead of a fixed brush, so a later
            // theme change re-resolves these colors.
            StatusIcon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, iconBrush);
            CaptionText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, captionBrush);
            StatusBadge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, badgeBrush);

            // An empty, whitespace or unparsable colorHex collapses the dot, so a dot from an
            // earlier notice never lingers.
            if (!string.IsNullOrWhiteSpace(colorHex) && TryParseBrush(colorHex, out var brush))
            {
                PresetColorDot.Fill = brush;
                PresetColorDot.Visibility = Visibility.Visible;
            }
            else
            {
                PresetColorDot.Visibility = Visibility.Collapsed;
            }

            // Placement is redone after the text changes, since the new content can give the
            // window a different size.
            NativeDisplay.SetBottomRight(this, 70);
        }

        /// <summary>
        /// ColorConverter accepts names as well as hex forms such as "#FF8800". Freezing makes the
        /// brush immutable. Only a FormatException is treated as "not a color".
        /// </summary>
        private static bool TryParseBrush(string colorHex, out SolidColorBrush brush)
        {
            try
            {
                if (System.Windows.Media.ColorConverter.ConvertFromString(colorHex) is System.Windows.Media.Color color)
                {
                    brush = new SolidColorBrush(color);
                    brush.Freeze();
                    return true;
                }
            }
            catch (FormatException)
            {
            }

            // Reached only when parsing fails. Callers must read brush only after a true result.
            brush = null!;
            return false;
        }
    }
}
