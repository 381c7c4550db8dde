/*
 * Manages launch at login through a value in the current user's Run key, and also recognises two
 * older value names taken from decoded strings. Enabling writes the current executable path
 * between decoded prefix and suffix text. Disabling removes the current value and every legacy
 * value. MigrateLegacyRegistration moves an old registration onto the current value name, then
 * deletes the legacy values.
 */
using App.Strings;
using Microsoft.Win32;
using PrideRen.Core.Abstractions;

namespace PrideRen.Windows.SystemServices;

/// <summary>
///     Registry-based startup implementation.
/// </summary>
public sealed class RegistryStartupService : IStartupService
{
    private const string RunKeyName = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "MoniTweak";

    private static readonly string[] LegacyStartupValueNames =
    {
        StringDecoder.DecodedString18(),
        StringDecoder.DecodedString19()
    };

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyName);
            // A legacy value on its own also counts as enabled. When the Run key is missing, key
            // is null and every check is false.
            return key?.GetValue(ValueName) is string ||
                   LegacyStartupValueNames.Any(name => key?.GetValue(name) is string);
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyName);
        if (enabled)
        {
            // Throws when the process path is unknown, before any value is written, though the Run
            // key has already been created.
            var exe = Environment.ProcessPath
                      ?? throw new InvalidOperationException(StringDecoder.DecodedString15());
            key.SetValue(ValueName, StringDecoder.DecodedString16() + exe + StringDecoder.DecodedString17(), RegistryValueKind.String);
        }
        else
        {
            // Passing false means an absent value does not throw, so disabling twice is fine.
            key.DeleteValue(ValueName, false);
            foreach (var name in LegacyStartupValueNames) key.DeleteValue(name, false);
        }
    }

    public void MigrateLegacyRegistration()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyName);
        // Rewrites only when the current value is absent and some legacy value exists. An existing
        // current value is kept as it is.
        if (key.GetValue(ValueName) is null &&
            LegacyStartupValueNames.Any(name => key.GetValue(name) is string))
        {
            var exe = Environment.ProcessPath
                      ?? throw new InvalidOperationException(StringDecoder.DecodedString15());
            key.SetValue(ValueName, StringDecoder.DecodedString16() + exe + StringDecoder.DecodedString17(), RegistryValueKind.String);
        }

        // Legacy values are deleted in every case, even when nothing was migrated.
        foreach (var name in LegacyStartupValueNames) key.DeleteValue(name, false);
    }
}
