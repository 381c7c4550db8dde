/*
 * Manages a per-user Run-key entry that starts the current executable with --background at
 * sign-in, writing one canonical value name and treating two other names as legacy entries that
 * are recognised and then removed.
 */
using Microsoft.Win32;
using PrideRen.Core.Abstractions;

namespace PrideRen.Windows.SystemServices;

public sealed class RegistryStartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string CanonicalStartupValueName = "MoniTweak";
    /// <summary>
    /// These are legacy value names; they count toward IsEnabled but are never written.
    /// </summary>
    private static readonly string[] StartupValueNames = ["Monitor", "PrideRen"];

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // The key is null when the Run key does not exist, so every lookup yields null and
            // startup reads as disabled; any one of the three names holding a string is enough to
            // read as enabled.
            return key?.GetValue(CanonicalStartupValueName) is string ||
                   StartupValueNames.Any(name => key?.GetValue(name) is string);
        }
    }

    public void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the Run key writable and creates it if missing, so the returned key
        // is never null.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            // When ProcessPath is null, this throws before anything is written.
            var executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Process path is only available for a single-file published executable.");
            // The path is quoted so that spaces in it survive command-line parsing; enabling
            // leaves any legacy values in place.
            key.SetValue(CanonicalStartupValueName, "\"" + executablePath + "\" --background", RegistryValueKind.String);
            return;
        }

        // Disabling removes the canonical value and every legacy value, and absent values are
        // ignored.
        key.DeleteValue(CanonicalStartupValueName, throwOnMissingValue: false);
        foreach (var legacyName in StartupValueNames)
        {
            key.DeleteValue(legacyName, throwOnMissingValue: false);
        }
    }

    public void MigrateLegacyRegistration()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The canonical entry is written only when it is absent and at least one legacy string
        // exists, so an existing canonical command is never overwritten.
        if (key.GetValue(CanonicalStartupValueName) is null &&
            StartupValueNames.Any(name => key.GetValue(name) is string))
        {
            var executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Process path is only available for a single-file published executable.");
            key.SetValue(CanonicalStartupValueName, "\"" + executablePath + "\" --background", RegistryValueKind.String);
        }

        // Legacy values are removed even when nothing was migrated, but a throw from the missing
        // process path above skips this cleanup.
        foreach (var legacyName in StartupValueNames)
        {
            key.DeleteValue(legacyName, throwOnMissingValue: false);
        }
    }
}
