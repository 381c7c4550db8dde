/*
 * Decides which channel installed the running build by reading two per-user registry locations. It
 * passes what it finds to the resolver, together with package identity and the process base
 * directory. The app's own key supplies an installer marker and a recorded path, and the uninstall
 * entry's install location is read only when that recorded path is missing. Registry access errors
 * count as absent data and are not rethrown.
 */
using System.Security;
using Microsoft.Win32;
using PrideRen.Core.Abstractions;

namespace PrideRen.Windows.SystemServices;

/// <summary>
///     Detects the distribution channel that installed this build.
/// </summary>
public static class DistributionChannelService
{
    private const string RegistryPath = "Software\\MoniTweak";
    private const string MarkerValueName = "InstallChannel";
    private const string InstallerMarker = "Inno";
    private const string InstallPathValueName = "InstallPath";

    /// <summary>
    /// Per-user uninstall entry, read only as a fallback source for the install path.
    /// </summary>
    private const string InstallerRegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{3F0D2E7E-5E5B-48B1-8546-A0FC2189EF48}_is1";
    private const string InstallLocationValueName = "InstallLocation";

    /// <summary>
    ///     Resolves the channel of the running process.
    /// </summary>
    public static DistributionChannel Detect()
    {
        var (hasInstallerMarker, markedPath) = ReadInstallerMarker();
        // Because of ??, ReadInstallerInstallPath runs only when the app key holds no InstallPath
        // string. For example, a key with InstallPath set never touches the uninstall entry.
        return DistributionChannelResolver.Resolve(
            AppPackageInfo.IsPackaged, hasInstallerMarker, markedPath ?? ReadInstallerInstallPath(),
            AppContext.BaseDirectory);
    }

    private static (bool Marked, string? Path) ReadInstallerMarker()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // Also validate the value rather than treating the key merely existing as evidence.
            var marked = key?.GetValue(MarkerValueName) is string marker &&
                         string.Equals(marker, InstallerMarker, StringComparison.OrdinalIgnoreCase);
            // The path is returned even when the marker is missing or differs, so a recorded path
            // can still reach the resolver with Marked false.
            return (marked, key?.GetValue(InstallPathValueName) as string);
        }
        catch (SecurityException)
        {
            // Denied access yields no marker and no path, which sends Detect on to the
            // uninstall-entry fallback.
            return (false, null);
        }
        catch (UnauthorizedAccessException)
        {
            return (false, null);
        }
    }

    private static string? ReadInstallerInstallPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstallerRegistryPath);
            // A missing key or a non-string value comes back as null.
            return key?.GetValue(InstallLocationValueName) as string;
        }
        catch (SecurityException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }
}
