using System.Windows;
using App.Settings;

namespace App.SingleInstance;

/// <summary>
/// The name some windows give the theme: each call gives the window the title bar of the theme
/// ThemeManager last applied, once the window has a handle.
/// </summary>
internal static class ThemeApplier
{
    public static void Apply(Window window) => ThemeManager.ApplyWhenReady(window);

    public static void FollowSystemTheme(Window window) => ThemeManager.ApplyWhenReady(window);
}
