namespace PrideRen.App.ViewModels;

public sealed record PresetBooleanChoice(bool Value, string Name);

public sealed record PresetTransitionChoice(PrideRen.Core.Models.PresetTransition Value, string Name);

/// <summary>
/// Identifies the six settings categories shown in the Settings window's left-hand list.
/// Lets a caller open the window already on a specific category.
/// </summary>
public static class SettingsSections
{
    /// <summary>Opened when an explicit section isn't specified or can't be resolved.</summary>
    public const SettingsSection Default = SettingsSection.Displays;

    /// <summary>
    /// This order drives the left-hand list; adding a section needs an entry here and a key in
    /// LabelKey.
    /// </summary>
    private static readonly IReadOnlyList<SettingsSection> In_display_order =
    [
        SettingsSection.Displays,
        SettingsSection.Panel,
        SettingsSection.Presets,
        SettingsSection.Automations,
        SettingsSection.Shortcuts,
        SettingsSection.Application,
    ];

    /// <summary>Every section, in the order shown in the left-hand list.</summary>
    public static IReadOnlyList<SettingsSection> InDisplayOrder => In_display_order;

    /// <summary>
    /// Case-insensitive match on <see cref="Enum.ToString"/>; anything else is
    /// <c>false</c> and <paramref name="section"/> is set to <see cref="Default"/>.
    /// </summary>
    public static bool TryParse(string? name, out SettingsSection section)
    {
        // Assigned before any early return so callers always receive a usable section, even on
        // null, blank or unknown input.
        section = Default;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // Only sections listed in display order can be parsed, so a section left out of that list
        // is unreachable by name even if the enum defines it.
        foreach (var candidate in InDisplayOrder)
        {
            // Comparison uses the trimmed name against the enum member name, so " presets "
            // matches Presets; a numeric string such as "2" never matches, unlike Enum.TryParse.
            if (string.Equals(candidate.ToString(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                section = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>The <c>Settings_Nav_*</c> localization key for this section's label in the left-hand list.</summary>
    public static string LabelKey(SettingsSection section) => section switch
    {
        SettingsSection.Displays => "Settings_Nav_Displays",
        SettingsSection.Panel => "Settings_Nav_Panel",
        SettingsSection.Presets => "Settings_Nav_Presets",
        SettingsSection.Automations => "Settings_Nav_Automations",
        SettingsSection.Shortcuts => "Settings_Nav_Shortcuts",
        _ => "Settings_Nav_Application",
    };
}

/// <summary>
/// Outcome of the settings window refreshing its monitor cards: the freshly-built
/// <paramref name="Monitors"/> list, plus whether the settings were already
/// refreshed as part of it.
/// </summary>
public sealed record SettingsDisplayRefreshResult(
    IReadOnlyList<MonitorItemViewModel> Monitors,
    bool SettingsAlreadyRefreshed);
