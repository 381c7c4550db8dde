using App.Desktop;
using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

/// <summary>
/// One row in the list of turned-off displays. Carries the monitor's
/// display name and a command that enables its display again.
///
/// When a return input code and a "bring back" action are supplied, the
/// row also offers a "bring back" action. It first restores that input
/// and then brings the display back.
/// </summary>
public sealed class InactiveWindowsDisplayViewModel
{
    private readonly Func<string, Task> enable;
    private readonly Func<string, byte, Task>? bringBack;

    /// <summary>The command this row's button is bound to:
    /// <see cref="BringBackCommand"/> when <see cref="CanBringBack"/> is
    /// true, otherwise <see cref="EnableCommand"/>.</summary>
    public AsyncRelayCommand PrimaryActionCommand =>
        CanBringBack ? BringBackCommand : EnableCommand;

    /// <summary>Constructs a row. Pass null for
    /// <paramref name="kvmReturnInputCode"/> or <paramref name="bringBack"/>
    /// to get the standard enable-only button.</summary>
    public InactiveWindowsDisplayViewModel(
        string monitorId,
        string name,
        Func<string, Task> enable,
        byte? kvmReturnInputCode = null,
        string? kvmReturnInputName = null,
        Func<string, byte, Task>? bringBack = null)
    {
        this.MonitorId = monitorId;
        this.Name = name;
        this.enable = enable;
        this.KvmReturnInputCode = kvmReturnInputCode;
        this.KvmReturnInputName = kvmReturnInputName;
        this.bringBack = bringBack;

        // Always enables the monitor this row was built for. The id is fixed at construction.
        this.EnableCommand = new AsyncRelayCommand(() => this.enable(this.MonitorId));

        // Falls back to a plain enable when the action or the code is missing. The can-execute
        // check below disables the command in that case anyway.
        this.BringBackCommand = new AsyncRelayCommand(
            () => this.bringBack is not null && this.KvmReturnInputCode is byte code
                ? this.bringBack(this.MonitorId, code)
                : this.enable(this.MonitorId),
            () => this.CanBringBack);
    }

    public string MonitorId { get; }
    public string Name { get; }

    /// <summary>The input code to restore before enabling the display, or
    /// <c>null</c> if there is none.</summary>
    public byte? KvmReturnInputCode { get; }

    /// <summary>Human-readable name of <see cref="KvmReturnInputCode"/>,
    /// or <c>null</c> to show the code itself.</summary>
    public string? KvmReturnInputName { get; }

    /// <summary>True when a return input code is known and a "bring back"
    /// action was supplied.</summary>
    public bool CanBringBack => KvmReturnInputCode.HasValue && this.bringBack is not null;

    /// <summary>True for rows that only get the standard enable action.</summary>
    public bool ShowStandardEnable => !this.CanBringBack;

    /// <summary>
    /// The null-forgiving access holds because CanBringBack guarantees a code. Without a name, the
    /// code formatted with InputCodeFormat is appended to the generic input item text.
    /// </summary>
    public string BringBackLabel => CanBringBack
        ? Localizer.GetString(StringKeys.MainWindow_InactiveWindows_BringBack, new object[] { KvmReturnInputName ?? StringKeys.MainWindow_SwitchToGenericInput_Item + KvmReturnInputCode!.Value.ToString(StringKeys.InputCodeFormat) })
        : Localizer.GetString(StringKeys.ActionReport_BringBackUnavailable);

    /// <summary>
    /// Builds the same argument as BringBackLabel. Keep the two in step so label and tooltip name
    /// the same input.
    /// </summary>
    public string BringBackToolTip => CanBringBack
        ? Localizer.GetString(StringKeys.MainWindow_InactiveWindows_BringBack_ToolTip, new object[] { KvmReturnInputName ?? StringKeys.MainWindow_SwitchToGenericInput_Item + KvmReturnInputCode!.Value.ToString(StringKeys.InputCodeFormat) })
        : Localizer.GetString(StringKeys.ActionReport_BringBackUnavailable);

    public AsyncRelayCommand EnableCommand { get; }

    public AsyncRelayCommand BringBackCommand { get; }
}
