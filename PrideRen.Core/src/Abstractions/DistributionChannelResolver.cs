/*
 * Picks the distribution channel only from the values the caller passes in, without reading
 * platform state itself. A packaged app is always reported as MicrosoftStore. Otherwise it counts
 * as Installed only when the install marker exists and the registered and current paths match;
 * every other case is Portable.
 */
namespace PrideRen.Core.Abstractions;

/// <summary>
/// Pure channel decision. Platform code supplies package identity and a
/// read-only registry observation.
/// </summary>
public static class DistributionChannelResolver
{
    public static DistributionChannel Resolve(
        bool isPackaged,
        bool hasInnoInstallMarker,
        string? registeredInstallPath = null,
        string? currentInstallPath = null)
    {
        if (isPackaged)
        {
            return DistributionChannel.MicrosoftStore;
        }

        return hasInnoInstallMarker &&
               SamePath(registeredInstallPath, currentInstallPath)
            ? DistributionChannel.Installed
            : DistributionChannel.Portable;
    }

    /// <summary>
    /// Both paths are resolved to full form, stripped of a trailing separator and compared ignoring
    /// case, so "C:\App\" and "c:\app" match. Blank paths, or paths that throw while being
    /// resolved, count as different.
    /// </summary>
    internal static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            var left = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a));
            var right = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b));
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }
}
