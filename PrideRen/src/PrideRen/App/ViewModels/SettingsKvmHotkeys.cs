/*
 * Labelled choices for KVM hotkeys, where a null InputCode means no input code.
 */
namespace PrideRen.App.ViewModels;

public sealed record KvmHotkeyMonitorOption(string MonitorId, string Label);

public sealed record KvmHotkeyInputOption(byte? InputCode, string Label);
