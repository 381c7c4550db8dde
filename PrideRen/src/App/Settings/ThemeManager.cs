/*
 * Switches the WPF application's shared brush resources between a dark and a light palette and
 * sets native window frames to match. ApplyTheme resolves the mode, rewrites each brush and
 * updates open windows, keeping the result in a static field so later windows get the same frame
 * through ApplyWindow or ApplyWhenReady.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Adapters;
using App.Desktop;
using PrideRen.Core.Models;

namespace App.Settings;

internal static class ThemeManager
{
	private static bool _effectiveDark;
	public static void ApplyTheme(AppTheme theme = AppTheme.System)
	{
		// System follows the registry setting; any value other than Dark or a dark System gives
		// the light palette.
		bool flag = theme == AppTheme.Dark || (theme == AppTheme.System && IsSystemDark());
		_effectiveDark = flag;
		SetBrush("BackgroundBrush", flag ? "#1B1919" : "#FFF9F9");
		SetBrush("CardBrush", flag ? "#242120" : "#FFFFFF");
		SetBrush("CardHoverBrush", flag ? "#30292C" : "#F0E0E5");
		SetBrush("InputBrush", flag ? "#302C2D" : "#F6ECEF");
		SetBrush("InputHoverBrush", flag ? "#3B3235" : "#F2E3E7");
		SetBrush("BorderBrush", flag ? "#4A3F43" : "#E6D8DC");
		SetBrush("StrongBorderBrush", flag ? "#5F525B" : "#D8C5CB");
		SetBrush("TextBrush", flag ? "#FEFDFD" : "#241F20");
		SetBrush("MutedTextBrush", flag ? "#C9BCC0" : "#6F666A");
		SetBrush("FaintTextBrush", flag ? "#988C91" : "#99909A");
		SetBrush("AccentBrush", flag ? "#DA5D7E" : "#B4415B");
		SetBrush("AccentTextBrush", flag ? "#FFF0F4" : "#FFFFFF");
		SetBrush("AccentHoverBrush", flag ? "#E9718C" : "#97314B");
		SetBrush("AccentSoftBrush", flag ? "#39232B" : "#F4E2E7");
		SetBrush("DangerBrush", flag ? "#DA777C" : "#C75454");
		SetBrush("DangerSoftBrush", flag ? "#46262D" : "#FDECEC");
		SetBrush("SuccessBrush", flag ? "#BE8B61" : "#A9714C");
		SetBrush("WarningBrush", flag ? "#E1AD68" : "#B88645");
		SetBrush("ShadowBrush", flag ? "#80121010" : "#BF665B64");
		System.Windows.Application current = System.Windows.Application.Current;
		if (current is not null)
		{
			// The motion duration is 180 ms when client-area animation is on, otherwise zero so
			// dial interactions snap.
			current.Resources["DialInteractionMotionDuration"] = SystemParameters.ClientAreaAnimation ? new Duration(TimeSpan.FromMilliseconds(180.0)) : new Duration(TimeSpan.Zero);
			foreach (Window window in current.Windows)
			{
				DwmDarkModeHelper.SetDarkMode(window, flag);
			}
		}
	}
	public static void ApplyWindow(Window window)
	{
		DwmDarkModeHelper.SetDarkMode(window, _effectiveDark);
	}
	public static void ApplyWhenReady(Window window)
	{
		// A window with no native handle yet can't take the frame setting, so it waits for
		// SourceInitialized.
		if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
		{
			ApplyWindow(window);
			return;
		}
		// Removing before adding keeps repeated calls from attaching the handler twice.
		window.SourceInitialized -= OnWindowSourceInitialized;
		window.SourceInitialized += OnWindowSourceInitialized;
	}
	private static void OnWindowSourceInitialized(object? sender, EventArgs e)
	{
		if (sender is not Window window)
		{
			return;
		}
		// Detaching makes the handler run once per wait.
		window.SourceInitialized -= OnWindowSourceInitialized;
		ApplyWindow(window);
	}
	private static bool IsSystemDark()
	{
		using RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
		// AppsUseLightTheme 0 means dark; a missing key or a non-integer value falls back to
		// light.
		object? obj = registryKey?.GetValue("AppsUseLightTheme");
		if (obj is int num)
		{
			return num == 0;
		}
		return false;
	}
	private static void SetBrush(string key, string color)
	{
		// Without a running Application, nothing is stored.
		ResourceDictionary? resources = System.Windows.Application.Current?.Resources;
		if (resources != null)
		{
			// Parses hex strings, including eight-digit ones whose first pair is alpha; freezing
			// makes the brush immutable and usable across threads.
			SolidColorBrush solidColorBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
			solidColorBrush.Freeze();
			resources[key] = solidColorBrush;
		}
	}
}
