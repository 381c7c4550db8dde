/*
 * Sets the default settings section and the fixed order of valid sections, and parses section
 * names against that list.
 */
using System;
using System.Collections.Generic;

namespace PrideRen.App.ViewModels;

public static class SettingsSections
{
    public const SettingsSection Default = SettingsSection.Displays;

    private static readonly IReadOnlyList<SettingsSection> ValidSections = new AppLocalization.ReadOnlyArrayList<SettingsSection>(new[]
    {
        SettingsSection.Displays,
        SettingsSection.Panel,
        SettingsSection.Presets,
        SettingsSection.Automations,
        SettingsSection.Shortcuts,
        SettingsSection.Application
    });

    public static IReadOnlyList<SettingsSection> InDisplayOrder => ValidSections;

    public static bool TryParse(string name, out SettingsSection section)
    {
        // Set before any check, so section holds Displays whenever false is returned.
        section = Default;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        foreach (var validSection in InDisplayOrder)
        {
            // Matching ignores case and trims the input, so " presets " yields Presets, and names
            // outside the list fail.
            if (string.Equals(validSection.ToString(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                section = validSection;
                return true;
            }
        }

        return false;
    }
}
