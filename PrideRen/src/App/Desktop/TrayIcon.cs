using System.Drawing;
using System.Windows.Forms;
using PrideRen.App.Views;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace App.Desktop;

/// <summary>
/// The notification area icon (the App's tray). A left click shows the flyout; the menu, rebuilt
/// each time it opens, offers the version line, the presets, brightness steps (locked while chill
/// is on), start with Windows, prevent sleep, the update check, settings, diagnostics export,
/// reset and quit. The icon image is a blank placeholder.
/// </summary>
internal sealed class HotKeyManager : IDisposable
{
    private readonly FlyoutWindow flyout;
    private readonly Action showFlyout;
    private readonly Action openSettings;
    private readonly Func<Task> exportDiagnostics;
    private readonly Action quit;
    private readonly Func<Preset, Task> applyPreset;
    private readonly Func<int, Task> adjustBrightness;
    private readonly IStartupService startup;
    private readonly AppSettings settings;
    private readonly ISettingsStore store;
    private readonly ILocalLog log;
    private readonly string? version;
    private readonly Func<bool> canCheckForUpdates;
    private readonly Func<Task> checkForUpdates;
    private readonly Func<bool> isPreventSleepActive;
    private readonly Action togglePreventSleep;
    private readonly Func<bool> isChillActive;
    private readonly Func<Task> resetSettings;
    private readonly NotifyIcon icon;
    private readonly Bitmap iconImage = new(16, 16);

    public HotKeyManager(
        FlyoutWindow flyout,
        Action showFlyout,
        Action openSettings,
        Func<Task> exportDiagnostics,
        Action quit,
        Func<Preset, Task> applyPreset,
        Func<int, Task> adjustBrightness,
        IStartupService startup,
        AppSettings settings,
        ISettingsStore store,
        ILocalLog log,
        string? version,
        Func<bool> canCheckForUpdates,
        Func<Task> checkForUpdates,
        Func<bool> isPreventSleepActive,
        Action togglePreventSleep,
        Func<bool> isChillActive,
        Func<Task> resetSettings)
    {
        this.flyout = flyout;
        this.showFlyout = showFlyout;
        this.openSettings = openSettings;
        this.exportDiagnostics = exportDiagnostics;
        this.quit = quit;
        this.applyPreset = applyPreset;
        this.adjustBrightness = adjustBrightness;
        this.startup = startup;
        this.settings = settings;
        this.store = store;
        this.log = log;
        this.version = version;
        this.canCheckForUpdates = canCheckForUpdates;
        this.checkForUpdates = checkForUpdates;
        this.isPreventSleepActive = isPreventSleepActive;
        this.togglePreventSleep = togglePreventSleep;
        this.isChillActive = isChillActive;
        this.resetSettings = resetSettings;

        icon = new NotifyIcon
        {
            Icon = Icon.FromHandle(iconImage.GetHicon()),
            Text = PrideRen.Core.ProductInfo.ProductName,
            ContextMenuStrip = new ContextMenuStrip(),
            Visible = true,
        };
        icon.ContextMenuStrip.Opening += (_, e) => { BuildMenu(icon.ContextMenuStrip); e.Cancel = false; };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                if (flyout.IsVisible)
                {
                    flyout.Hide();
                }
                else
                {
                    showFlyout();
                }
            }
        };
    }

    private void BuildMenu(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        if (!string.IsNullOrWhiteSpace(version))
        {
            menu.Items.Add(new ToolStripMenuItem(version) { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
        }

        var presets = new ToolStripMenuItem(Localizer.Get("tray.presets")) { Enabled = settings.Presets.Count > 0 };
        foreach (var preset in settings.Presets.OrderBy(preset => preset.Order))
        {
            presets.DropDownItems.Add(preset.Name, null, (_, _) => Run(() => applyPreset(preset)));
        }

        var step = HotkeyManager.GetBrightnessStep(settings, isIncrement: true);
        var brightness = new ToolStripMenuItem(Localizer.Get("tray.brightness")) { Enabled = !isChillActive() };
        brightness.DropDownItems.Add($"+{step}", null, (_, _) => Run(() => adjustBrightness(step)));
        brightness.DropDownItems.Add($"-{step}", null, (_, _) => Run(() => adjustBrightness(-step)));

        var startWithWindows = new ToolStripMenuItem(Localizer.Get("tray.startWithWindows")) { Checked = startup.IsEnabled };
        startWithWindows.Click += (_, _) => Run(ToggleStartWithWindowsAsync);
        var preventSleep = new ToolStripMenuItem(Localizer.Get("tray.preventSleep")) { Checked = isPreventSleepActive() };
        preventSleep.Click += (_, _) => togglePreventSleep();

        menu.Items.AddRange(new ToolStripItem[]
        {
            presets,
            brightness,
            new ToolStripSeparator(),
            startWithWindows,
            preventSleep,
            new ToolStripMenuItem(Localizer.Get("tray.checkForUpdates"), null, (_, _) => Run(checkForUpdates)) { Enabled = canCheckForUpdates() },
            new ToolStripSeparator(),
            new ToolStripMenuItem(Localizer.Get("tray.settings"), null, (_, _) => openSettings()),
            new ToolStripMenuItem(Localizer.Get("tray.exportDiagnostics"), null, (_, _) => Run(exportDiagnostics)),
            new ToolStripMenuItem(Localizer.Get("tray.resetSettings"), null, (_, _) => Run(resetSettings)),
            new ToolStripSeparator(),
            new ToolStripMenuItem(Localizer.Get("tray.quit"), null, (_, _) => quit()),
        });
    }

    private async Task ToggleStartWithWindowsAsync()
    {
        startup.SetEnabled(!startup.IsEnabled);
        settings.StartWithWindows = startup.IsEnabled;
        await store.SaveAsync(settings);
    }

    /// <summary>Menu actions run without blocking the menu; a failure is logged.</summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            log.Error(nameof(HotKeyManager), exception.Message, exception);
        }
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
        iconImage.Dispose();
    }
}
