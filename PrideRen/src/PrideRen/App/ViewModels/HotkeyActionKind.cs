/*
 * Three hotkey action kinds, Preset, Brightness and ToggleWindow, numbered 0 to 2.
 */
namespace PrideRen.App.ViewModels;

public enum HotkeyActionKind
{
    Preset = 0,
    Brightness = 1,
    ToggleWindow = 2,
}
