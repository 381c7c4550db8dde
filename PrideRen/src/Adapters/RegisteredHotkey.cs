/*
 * Pairs a Win32 hotkey id and its stored gesture with an action and, for presets, a preset id.
 */
namespace Adapters
{
    internal sealed record RegisteredHotkey(
        int id,
        string gesture,
        System.Guid? presetId,
        PrideRen.Core.Models.HotkeyAction action
    );
}
