using System.Windows.Threading;
using Adapters;
using PrideRen.App.SystemServices;
using PrideRen.Core.Models;

namespace PrideRen.App.Views;

/// <summary>
/// Shows the program's on-screen notices: the preset, chill and focus notice (one PresetOsdWindow,
/// reused and hidden 2.5 s after the last notice) and the brightness bars (through the OSD window
/// SettingsWindowFactory keeps).
/// </summary>
internal sealed class OsdPresenter : IDisposable
{
    private readonly SettingsWindowFactory monitorOsd = new();
    private readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private PresetOsdWindow? noticeWindow;

    public OsdPresenter()
    {
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            noticeWindow?.Hide();
        };
    }

    public void ShowPresetOsd(string title, string caption, PresetApplicationStatus status, string? colorHex)
    {
        noticeWindow ??= new PresetOsdWindow();
        noticeWindow.ShowNotice(title, caption, status, colorHex);
        noticeWindow.Show();
        hideTimer.Stop();
        hideTimer.Start();
    }

    public void ShowMonitorOsd(IReadOnlyList<OsdMonitorEntry> entries) => monitorOsd.ShowOsd(entries);

    public void Dispose()
    {
        hideTimer.Stop();
        noticeWindow?.Close();
        monitorOsd.Dispose();
    }
}
