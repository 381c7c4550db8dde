using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Per-monitor row in the "Inactive windows" section of the Main window: a display name
/// plus a single Enable button.
/// </summary>
public sealed class InactiveWindowsDisplayViewModel
{
    /// <summary>
    /// Receives the monitor id, never the display name; the row only forwards it and owns no enable
    /// logic.
    /// </summary>
    private readonly Func<string, Task> _enable;
    private readonly string _monitorId;
    private readonly AsyncRelayCommand _enableCommand;
    private readonly string _name;

    public InactiveWindowsDisplayViewModel(
        string monitorId,
        string name,
        Func<string, Task> enable)
    {
        _monitorId = monitorId;
        _name = name;
        _enable = enable;
        // Created once per row, so every binding to EnableCommand shares the same command instance
        // and its running state.
        _enableCommand = new AsyncRelayCommand(EnableAsync);
    }

    /// <summary>OS-assigned monitor id.</summary>
    public string MonitorId => _monitorId;

    /// <summary>Human-readable display label.</summary>
    public string Name => _name;

    /// <summary>
    /// The "Enable" button on the display row. Invokes the enable callback with
    /// <see cref="MonitorId"/>.
    /// </summary>
    public AsyncRelayCommand EnableCommand => _enableCommand;

    private Task EnableAsync() => _enable(_monitorId);
}
