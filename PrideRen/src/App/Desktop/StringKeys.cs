// Holder of the program's hidden strings: each member returns its own name as a neutral
// placeholder (with its arguments after it), never the text.
namespace App.Desktop;

internal static class StringKeys
{
    public static string ActionReport_BringBackUnavailable => nameof(ActionReport_BringBackUnavailable);
    public static string InputCodeFormat => nameof(InputCodeFormat);
    public static string MainWindow_InactiveWindows_BringBack => nameof(MainWindow_InactiveWindows_BringBack);
    public static string MainWindow_InactiveWindows_BringBack_ToolTip => nameof(MainWindow_InactiveWindows_BringBack_ToolTip);
    public static string MainWindow_DisableInWindows => nameof(MainWindow_DisableInWindows);
    public static string MainWindow_SwitchToGenericInput_Item => nameof(MainWindow_SwitchToGenericInput_Item);
    public static string Res_Wizard_NoRestore => nameof(Res_Wizard_NoRestore);
    public static string Wizard_Restore => nameof(Wizard_Restore);
}

internal static class LocKeys
{
    public static string RuleUnknownZone => nameof(RuleUnknownZone);
    public static string ZoneAllMonitors => nameof(ZoneAllMonitors);
    public static string ZoneLeftHalf => nameof(ZoneLeftHalf);
    public static string ZoneRightHalf => nameof(ZoneRightHalf);
}
