/*
 * Six settings sections, Displays, Panel, Presets, Automations, Shortcuts and Application,
 * numbered 0 to 5.
 */
namespace PrideRen.App.ViewModels;

public enum SettingsSection
{
    Displays = 0,
    Panel = 1,
    Presets = 2,
    Automations = 3,
    Shortcuts = 4,
    Application = 5,
}
