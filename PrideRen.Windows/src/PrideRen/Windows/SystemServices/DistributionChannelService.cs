/*
 * Gathers registry traces of earlier installers and whether the app runs packaged, then passes
 * them with the app's base directory to DistributionChannelResolver, which decides the channel.
 */
using PrideRen.Core.Abstractions;
using Microsoft.Win32;

namespace PrideRen.Windows.SystemServices;

/// <summary>
/// Derives the application distribution channel from the Windows host state.
/// </summary>
public static class DistributionChannelService
{
    private const string LegacyMsixInstallerSubKey = @"Software\MoniTweak";
    private const string LegacyMsixInstallerValue = "InstallChannel";
    private const string LegacyMsixChannel = "Inno";
    private const string LegacyMsixInstallPathValue = "InstallPath";
    private const string InnoSetupUninstallSubKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{3F0D2E7E-5E5B-48B1-8546-A0FC2189EF48}_is1";
    private const string InnoSetupInstallLocationValue = "InstallLocation";

    public static DistributionChannel Detect()
    {
        // The Inno Setup uninstall location is read only when the legacy key gave no install path,
        // because `??` evaluates its right side lazily.
        var (isLegacyMsixUpgrade, legacyInstallPath) = ReadLegacyMsixInstallerState();
        return DistributionChannelResolver.Resolve(
            AppPackageInfo.IsPackaged,
            isLegacyMsixUpgrade,
            legacyInstallPath ?? ReadInnoSetupUninstallLocation(),
            AppContext.BaseDirectory);
    }

    private static (
        bool IsLegacyMsixUpgrade,
        string? LegacyInstallPath) ReadLegacyMsixInstallerState()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyMsixInstallerSubKey);
            // The `as string` cast turns a missing key, a missing value or a non-string value such
            // as a DWORD into null.
            var channel = key?.GetValue(LegacyMsixInstallerValue) as string;
            // The channel name is matched case-insensitively, so "inno" also counts; the install
            // path is returned even when the channel does not match.
            return (
                channel is not null &&
                    string.Equals(channel, LegacyMsixChannel, StringComparison.OrdinalIgnoreCase),
                key?.GetValue(LegacyMsixInstallPathValue) as string);
        }
        catch (System.Security.SecurityException)
        {
            // Denied registry access is treated as "no legacy upgrade, no path", so Detect still
            // reaches the resolver instead of throwing.
            return (false, null);
        }
        catch (UnauthorizedAccessException)
        {
            return (false, null);
        }
    }

    private static string? ReadInnoSetupUninstallLocation()
    {
        try
        {
            // Only the per-user hive is checked, so a machine-wide install registered under HKLM
            // yields null here.
            using var key = Registry.CurrentUser.OpenSubKey(InnoSetupUninstallSubKey);
            // A missing key or a non-string value gives null, which leaves the resolver with no
            // install path.
            return key?.GetValue(InnoSetupInstallLocationValue) as string;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }
}
