using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using App.Settings;
using PrideRen.App.ViewModels;

namespace PrideRen.App.Views;

/// <summary>
/// The settings window, one tab per section of SettingsViewModel. It is reused across openings:
/// closing it only hides it until the program exits (CloseForExit).
/// </summary>
public partial class SettingsWindow : Window
{
    private bool closingForExit;

    public SettingsWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel viewModel)
            {
                Sections.SelectedIndex = (int)viewModel.SelectedSection;
            }
        };
    }

    /// <summary>The work area (device pixels) the window was last centered on.</summary>
    public System.Drawing.Rectangle LastTargetWorkingArea { get; private set; }

    /// <summary>True while this window is the foreground window of the desktop.</summary>
    public bool IsForeground => IsVisible && GetForegroundWindow() == new WindowInteropHelper(this).Handle;

    private SettingsViewModel? ViewModel => DataContext as SettingsViewModel;

    public void SelectSection(SettingsSection section)
    {
        if (ViewModel is { } viewModel)
        {
            viewModel.SelectedSection = section;
        }

        Sections.SelectedIndex = (int)section;
        UpdateLayout();
    }

    /// <summary>Shows the window centered on the given work area (device pixels) and brings it forward.</summary>
    public void ShowOnScreen(System.Drawing.Rectangle workingArea)
    {
        LastTargetWorkingArea = workingArea;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        UpdateLayout();
        var handle = new WindowInteropHelper(this).Handle;
        var scale = NativeDisplay.GetDpiForWindow(handle) / 96d;
        var width = (int)(ActualWidth * scale);
        var height = (int)(ActualHeight * scale);
        NativeDisplay.MoveWindowToMonitor(handle, new MonitorWorkArea(
            workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2),
            workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2),
            workingArea.Right,
            workingArea.Bottom));
        Activate();
    }

    public ReleaseNotesWindow CreateReleaseNotesWindow() => new() { Owner = this };

    public void ScrollScreenDetailsToEnd()
    {
        UpdateLayout();
        ScreenDetailsScroll.ScrollToEnd();
        ScreenDetailsScroll.UpdateLayout();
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

    private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source == Sections && ViewModel is { } viewModel && Sections.SelectedIndex >= 0)
        {
            viewModel.SelectedSection = (SettingsSection)Sections.SelectedIndex;
        }
    }

    private void AddAutomation_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.Automations is { } automations)
        {
            AutomationTypePickerWindow.Show(automations, this);
        }
    }

    /// <summary>
    /// While a shortcut editor is capturing, every key goes to it: Escape cancels, any other key is
    /// offered with the held modifiers (the system key while Alt is held).
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        var editor = viewModel.Hotkeys.FirstOrDefault(hotkey => hotkey.IsCapturing)
            ?? (viewModel.SelectedPreset?.Hotkey is { IsCapturing: true } presetHotkey ? presetHotkey : null);
        if (editor is null)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            editor.CancelCapture();
        }
        else
        {
            editor.TryCapture(Keyboard.Modifiers, e.Key == Key.System ? e.SystemKey : e.Key);
        }

        e.Handled = true;
    }

    private void ReleaseNotes_Click(object sender, RoutedEventArgs e) => CreateReleaseNotesWindow().ShowDialog();

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
}
