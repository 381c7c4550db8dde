/*
 * Builds, validates and matches the identity a window-placement rule uses to recognise an
 * application. There are three kinds: an exact executable path, a packaged AUMID, or a versioned
 * install made of a root folder, app-<version> subfolders and a lowercase executable name.
 * WindowPlacementApplicationIdentity normalises rule fields through TryNormalize and checks
 * running candidates against them. The static WindowPlacementIdentity class holds the normalisers
 * and the purely lexical checks. VersionedInstallIdentityResolver adds the disk checks (existence,
 * reparse points) through an IWindowPlacementIdentityFileSystem, and legacy WindowsApps paths can
 * be rewritten as AUMID identities when exactly one observed candidate lines up.
 */
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;

namespace PrideRen.Core.Models;

/// <summary>
/// Which fields matter depends on Kind, and unused fields hold empty strings. Identities built
/// through TryFrom or TryNormalize carry already normalised values, which StableKey and the stored
/// side of Matches rely on without normalising them again.
/// </summary>
public sealed record WindowPlacementApplicationIdentity(
    WindowPlacementIdentityKind Kind,
    string ExecutablePath,
    string ApplicationUserModelId,
    string InstallRoot,
    string ExecutableName)
{
    /// <summary>
    /// For versioned installs the key uses the root and the lowercase executable name instead of
    /// the full path, so it survives updates. For example, root C:\Apps\Foo with foo.exe gives
    /// "versioned:C:\Apps\Foo|foo.exe" whether app-1.0 or app-2.0 is installed.
    /// </summary>
    public string StableKey => Kind switch
    {
        WindowPlacementIdentityKind.PackagedAumid => "aumid:" + ApplicationUserModelId,
        WindowPlacementIdentityKind.VersionedInstall => "versioned:" + InstallRoot + "|" + ExecutableName,
        _ => "path:" + ExecutablePath,
    };

    /// <summary>
    /// Re-runs the construction rules, so an identity created directly with bad fields reports
    /// false. For VersionedInstall this check only looks at the shape of the path and does not
    /// touch the disk.
    /// </summary>
    public bool IsValid => TryNormalize(Kind, ExecutablePath, ApplicationUserModelId, InstallRoot, ExecutableName, out _, out _);

    /// <summary>
    /// The candidate path and AUMID are normalised here, so raw values can be passed. fileSystem is
    /// used only for the versioned kind and defaults to the physical disk.
    /// </summary>
    public bool Matches(string candidatePath, string candidateAumid, IWindowPlacementIdentityFileSystem? fileSystem = null)
    {
        if (!IsValid)
            return false;

        var normalizedPath = WindowPlacementIdentity.NormalizePath(candidatePath);
        var normalizedAumid = NormalizeAumid(candidateAumid);

        // Empty normalised candidates never match, so a rejected path or malformed AUMID cannot
        // equal an empty stored field. A versioned identity accepts any app-<version> folder under
        // the root that passes the disk checks, not only the newest.
        return Kind switch
        {
            WindowPlacementIdentityKind.PackagedAumid => normalizedAumid.Length > 0 && string.Equals(normalizedAumid, ApplicationUserModelId, StringComparison.OrdinalIgnoreCase),
            WindowPlacementIdentityKind.VersionedInstall => WindowPlacementIdentity.IsCurrentVersionedExecutable(normalizedPath, InstallRoot, ExecutableName, fileSystem),
            _ => normalizedPath.Length > 0 && string.Equals(normalizedPath, ExecutablePath, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Turns a stored rule into an identity and gives a user-facing reason on failure. Throws for a
    /// null rule.
    /// </summary>
    public static bool TryFrom(WindowPlacement rule, out WindowPlacementApplicationIdentity identity, out string reason)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var kind = rule.IdentityKind;
        var path = WindowPlacementIdentity.NormalizePath(rule.ExecutablePath);
        var aumid = NormalizeAumid(rule.ApplicationUserModelId);
        var root = WindowPlacementIdentity.NormalizePath(rule.VersionedInstallRoot);
        var executableName = WindowPlacementIdentity.NormalizeExecutableName(rule.ExecutableName);
        // Rules without typed identity fields whose kind is ExactPath take this branch, which
        // skips the TryNormalize switch and builds the identity from the executable path alone.
        if (!rule.HasTypedIdentityFields && kind == WindowPlacementIdentityKind.ExactPath)
        {
            identity = new WindowPlacementApplicationIdentity(
                WindowPlacementIdentityKind.ExactPath,
                path,
                string.Empty,
                string.Empty,
                WindowPlacementIdentity.NormalizeExecutableName(path));
            // An empty path here means the value was blank, relative, directory-style or otherwise
            // rejected by NormalizePath.
            if (path.Length == 0)
            {
                reason = "An exact executable path is required.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        return TryNormalize(kind, path, aumid, root, executableName, out identity, out reason);
    }

    /// <summary>
    /// Inputs are normalised again, so IsValid can pass stored fields and get the same verdict as
    /// construction. On success only the fields the kind uses are filled, and for ExactPath the
    /// executable name is derived from the path.
    /// </summary>
    private static bool TryNormalize(
        WindowPlacementIdentityKind kind,
        string path,
        string aumid,
        string root,
        string executableName,
        out WindowPlacementApplicationIdentity identity,
        out string reason)
    {
        var normalizedPath = WindowPlacementIdentity.NormalizePath(path);
        var normalizedAumid = NormalizeAumid(aumid);
        var normalizedRoot = WindowPlacementIdentity.NormalizePath(root);
        var normalizedExecutableName = WindowPlacementIdentity.NormalizeExecutableName(executableName);
        switch (kind)
        {
            case WindowPlacementIdentityKind.ExactPath:
                if (normalizedPath.Length > 0)
                {
                    identity = new WindowPlacementApplicationIdentity(
                        kind,
                        normalizedPath,
                        string.Empty,
                        string.Empty,
                        WindowPlacementIdentity.NormalizeExecutableName(normalizedPath));
                    reason = string.Empty;
                    return true;
                }
                break;
            // A packaged identity needs only a well-formed AUMID. The path and name are kept after
            // normalisation and may be empty.
            case WindowPlacementIdentityKind.PackagedAumid:
                if (normalizedAumid.Length > 0)
                {
                    identity = new WindowPlacementApplicationIdentity(
                        kind,
                        normalizedPath,
                        normalizedAumid,
                        string.Empty,
                        normalizedExecutableName);
                    reason = string.Empty;
                    return true;
                }
                break;
            // Needs a root, a name ending in .exe and a path laid out as root\app-<version>\name.
            // The path is checked for shape only, not for existence.
            case WindowPlacementIdentityKind.VersionedInstall:
                if (normalizedRoot.Length > 0
                    && normalizedExecutableName.Length > 0
                    && normalizedExecutableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && WindowPlacementIdentity.IsRecognizedVersionedPath(normalizedPath, normalizedRoot, normalizedExecutableName))
                {
                    identity = new WindowPlacementApplicationIdentity(
                        kind,
                        normalizedPath,
                        string.Empty,
                        normalizedRoot,
                        normalizedExecutableName);
                    reason = string.Empty;
                    return true;
                }
                break;
        }

        // On failure the identity is null and the reason depends on the kind. Any other kind
        // reports the exact-path message.
        identity = null!;
        reason = kind switch
        {
            WindowPlacementIdentityKind.PackagedAumid => "A valid packaged application identity is required.",
            WindowPlacementIdentityKind.VersionedInstall => "A bounded versioned install identity is required.",
            _ => "An exact executable path is required.",
        };
        return false;
    }

    public static string NormalizeAumid(string? value) => WindowPlacementIdentity.NormalizeAumid(value);
}

public static class WindowPlacementIdentity
{
    /// <summary>
    /// Two runs of letters, digits, dots, underscores or hyphens joined by one '!', each starting
    /// with a letter or digit, e.g. "Pkg.Name_x1!App".
    /// </summary>
    private static readonly Regex AumidPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._-]*![A-Za-z0-9][A-Za-z0-9._-]*$",
        RegexOptions.CultureInvariant);
    private static readonly Regex PackageFolderPattern = new(
        "^(?<name>[^_]+)_(?<version>[^_]+)_(?<architecture>[^_]+)_(?<resource>[^_]*)_(?<publisher>[^_]+)$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches folder names such as app-1 or app-2.10.3, with one to four numeric parts,
    /// case-insensitively.
    /// </summary>
    private static readonly Regex VersionFolderPattern = new(
        "^app-(?<version>[0-9]+(?:\\.[0-9]+){0,3})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const string WindowsAppsSegment = "\\WindowsApps\\";

    public static string NormalizeAumid(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // A value that is empty, longer than 512 characters or off-pattern becomes an empty
        // string, which callers treat as no AUMID.
        return normalized.Length is > 0 and <= 512 && AumidPattern.IsMatch(normalized) ? normalized : string.Empty;
    }

    public static string NormalizePath(string? value)
    {
        // Strips surrounding whitespace and double quotes, so quoted command-line style paths are
        // accepted.
        var trimmed = (value ?? string.Empty).Trim().Trim('"');
        if (trimmed.Length == 0)
            return string.Empty;

        try
        {
            // Relative paths are rejected before GetFullPath, which would otherwise resolve them
            // against the current directory.
            if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(trimmed))
                return string.Empty;

            // Collapses . and .. segments, so C:\Apps\Foo\..\Bar\bar.exe becomes
            // C:\Apps\Bar\bar.exe before any comparison.
            var normalized = Path.GetFullPath(trimmed);
            // A path ending in a separator, such as C:\Apps\Foo\, has no file name and is
            // rejected. This also applies to install roots.
            return Path.GetFileName(normalized).Length == 0 ? string.Empty : normalized;
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or NotSupportedException
                or PathTooLongException
                or IOException
                or SecurityException)
        {
            // Path errors give the same empty result as every other rejection instead of
            // propagating.
            return string.Empty;
        }
    }

    /// <summary>
    /// Keeps only the last segment and lowercases it, so C:\Apps\Foo\Foo.EXE and foo.exe both
    /// become foo.exe, which keeps StableKey stable.
    /// </summary>
    public static string NormalizeExecutableName(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return string.Empty;

        try
        {
            var name = Path.GetFileName(trimmed);
            return name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? string.Empty
                : name.ToLowerInvariant();
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or NotSupportedException
                or PathTooLongException
                or IOException
                or SecurityException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks layout only: the path must sit exactly one valid app-&lt;version&gt; folder below the
    /// root and end with the name. For root C:\Apps\Foo, C:\Apps\Foo\app-1.2.3\foo.exe passes,
    /// while C:\Apps\Foo\foo.exe and C:\Apps\Foo\app-1\bin\foo.exe fail.
    /// </summary>
    public static bool IsRecognizedVersionedPath(string? executablePath, string? installRoot, string? executableName)
    {
        var normalizedPath = NormalizePath(executablePath);
        var normalizedRoot = NormalizePath(installRoot);
        var normalizedName = NormalizeExecutableName(executableName);
        // UNC and WindowsApps locations are excluded for both the path and the root.
        if (!IsLocalNonWindowsAppsPath(normalizedPath)
            || !IsLocalNonWindowsAppsPath(normalizedRoot)
            || normalizedName.Length == 0
            || !normalizedName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // A path outside the root gives a relative path starting with "..", whose first
            // segment then fails the version pattern.
            var relative = Path.GetRelativePath(normalizedRoot, normalizedPath);
            var parts = relative.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2
                && TryParseVersionFolder(parts[0], out _)
                && string.Equals(parts[1], normalizedName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    public static bool IsCurrentVersionedExecutable(
        string? executablePath,
        string? installRoot,
        string? executableName,
        IWindowPlacementIdentityFileSystem? fileSystem = null)
    {
        // A null fileSystem uses the shared physical resolver. A supplied one gets its own
        // resolver, which lets tests stub the disk.
        var resolver = fileSystem is null ? VersionedInstallIdentityResolver.Shared : new VersionedInstallIdentityResolver(fileSystem);
        return resolver.IsSafeCandidate(executablePath, installRoot, executableName);
    }

    public static bool TryCreateVersionedInstallIdentity(
        string executablePath,
        out WindowPlacementApplicationIdentity identity,
        out string reason) =>
        VersionedInstallIdentityResolver.Shared.TryCreate(executablePath, out identity, out reason);

    public static bool TryResolveCurrentExecutable(
        WindowPlacementApplicationIdentity identity,
        out string executablePath,
        out string reason) =>
        VersionedInstallIdentityResolver.Shared.TryResolve(identity, out executablePath, out reason);

    public static bool IsLegacyWindowsAppsPath(string? executablePath) =>
        TryParseWindowsAppsPath(executablePath, out _, out _);

    /// <summary>
    /// Matches observed candidates on three things: the package family (name plus publisher,
    /// ignoring version and architecture), the AUMID prefix, and the path inside the package
    /// folder. Succeeds only with exactly one match, so no candidates, ambiguous ones, or the same
    /// candidate seen twice all return false.
    /// </summary>
    public static bool TryRepairLegacyPackagedIdentity(
        string? storedExecutablePath,
        IEnumerable<ApplicationIdentity> observedCandidates,
        out WindowPlacementApplicationIdentity identity)
    {
        identity = null!;
        if (!TryParseWindowsAppsPath(storedExecutablePath, out var storedFamily, out var storedRelative))
            return false;

        var matches = new List<WindowPlacementApplicationIdentity>();
        foreach (var candidate in observedCandidates ?? [])
        {
            var aumid = NormalizeAumid(candidate.ApplicationUserModelId);
            if (aumid.Length == 0 || !TryParseWindowsAppsPath(candidate.ExecutablePath, out var candidateFamily, out var candidateRelative))
                continue;

            // The text before '!' must equal the family, e.g. family Pkg_pub needs an AUMID like
            // Pkg_pub!App.
            var prefixEnd = aumid.IndexOf('!');
            var aumidPrefix = prefixEnd > 0 ? aumid[..prefixEnd] : string.Empty;
            if (!string.Equals(storedFamily, candidateFamily, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(storedFamily, aumidPrefix, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(storedRelative, candidateRelative, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            matches.Add(new WindowPlacementApplicationIdentity(
                WindowPlacementIdentityKind.PackagedAumid,
                NormalizePath(candidate.ExecutablePath),
                aumid,
                string.Empty,
                NormalizeExecutableName(candidate.ExecutablePath)));
        }

        if (matches.Count != 1)
            return false;

        identity = matches[0];
        return true;
    }

    /// <summary>
    /// Turns the numeric part into a Version, padding a single number with a minor 0: app-7 gives
    /// 7.0 and app-1.2.3 gives 1.2.3. A part too large for int fails TryParse and returns false.
    /// </summary>
    internal static bool TryParseVersionFolder(string folderName, out Version version)
    {
        version = null!;
        var match = VersionFolderPattern.Match(folderName ?? string.Empty);
        if (!match.Success)
            return false;

        var parts = match.Groups["version"].Value.Split('.');
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        try
        {
            version = parts.Length switch
            {
                1 => new Version(numbers[0], 0),
                2 => new Version(numbers[0], numbers[1]),
                3 => new Version(numbers[0], numbers[1], numbers[2]),
                _ => new Version(numbers[0], numbers[1], numbers[2], numbers[3]),
            };
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool TryParseWindowsAppsPath(string? value, out string family, out string relativePath)
    {
        family = string.Empty;
        relativePath = string.Empty;
        var normalized = NormalizePath(value);
        var index = normalized.IndexOf(WindowsAppsSegment, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return false;

        var remainder = normalized[(index + WindowsAppsSegment.Length)..];
        var slash = remainder.IndexOfAny(['\\', '/']);
        if (slash <= 0 || slash == remainder.Length - 1)
            return false;

        var folder = remainder[..slash];
        var match = PackageFolderPattern.Match(folder);
        if (!match.Success)
            return false;

        family = match.Groups["name"].Value + "_" + match.Groups["publisher"].Value;
        // Forward slashes become backslashes so relative paths compare equal whichever separator
        // was used.
        relativePath = remainder[(slash + 1)..].Replace('/', '\\');
        return family.Length > 1 && relativePath.Length > 0;
    }

    /// <summary>
    /// Rejects empty, leading-\\ and WindowsApps paths, then requires Uri to see a local non-UNC
    /// file. A malformed URI counts as not local.
    /// </summary>
    private static bool IsLocalNonWindowsAppsPath(string path)
    {
        if (path.Length == 0
            || path.StartsWith("\\\\", StringComparison.Ordinal)
            || path.Contains(WindowsAppsSegment, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var uri = new Uri(path);
            return uri.IsFile && !uri.IsUnc;
        }
        catch (UriFormatException)
        {
            return false;
        }
    }
}

internal sealed class PhysicalWindowPlacementIdentityFileSystem : IWindowPlacementIdentityFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// Returns only top-level app-* folders; the resolver still checks each name against the
    /// version pattern.
    /// </summary>
    public IEnumerable<string> EnumerateDirectories(string path) =>
        Directory.EnumerateDirectories(path, "app-*", SearchOption.TopDirectoryOnly);

    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
}

/// <summary>
/// Adds disk checks to the layout rules. It creates identities from a running executable, resolves
/// an identity to the newest installed version, and confirms that candidates exist without reparse
/// points. Every disk call goes through _fileSystem.
/// </summary>
internal sealed class VersionedInstallIdentityResolver
{
    private readonly IWindowPlacementIdentityFileSystem _fileSystem;

    internal static VersionedInstallIdentityResolver Shared { get; } = new(new PhysicalWindowPlacementIdentityFileSystem());

    internal VersionedInstallIdentityResolver(IWindowPlacementIdentityFileSystem fileSystem)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>
    /// The executable's grandparent becomes the root: C:\Apps\Foo\app-2.0\foo.exe gives root
    /// C:\Apps\Foo and name foo.exe. The reason is set first so every early false carries it.
    /// </summary>
    internal bool TryCreate(string executablePath, out WindowPlacementApplicationIdentity identity, out string reason)
    {
        identity = null!;
        reason = "The executable is not a safe bounded versioned install.";
        var normalized = WindowPlacementIdentity.NormalizePath(executablePath);
        if (normalized.Length == 0)
            return false;

        var parent = Path.GetDirectoryName(normalized);
        var grandparent = parent is null ? null : Path.GetDirectoryName(parent);
        var name = WindowPlacementIdentity.NormalizeExecutableName(normalized);
        if (parent is null || grandparent is null || !IsSafeCandidate(normalized, grandparent, name))
            return false;

        identity = new WindowPlacementApplicationIdentity(
            WindowPlacementIdentityKind.VersionedInstall,
            normalized,
            string.Empty,
            Path.GetFullPath(grandparent),
            name);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// ExactPath returns its stored path without touching the disk. Packaged identities are refused
    /// because they are launched by AUMID, not by path.
    /// </summary>
    internal bool TryResolve(WindowPlacementApplicationIdentity identity, out string executablePath, out string reason)
    {
        executablePath = string.Empty;
        reason = string.Empty;
        if (identity.Kind == WindowPlacementIdentityKind.ExactPath)
        {
            executablePath = identity.ExecutablePath;
            return executablePath.Length > 0;
        }

        if (identity.Kind == WindowPlacementIdentityKind.PackagedAumid)
        {
            reason = "Packaged applications must be activated by their AUMID.";
            return false;
        }

        var root = WindowPlacementIdentity.NormalizePath(identity.InstallRoot);
        var name = WindowPlacementIdentity.NormalizeExecutableName(identity.ExecutableName);
        if (root.Length == 0 || name.Length == 0 || !IsSafeDirectory(root))
        {
            reason = "The versioned application identity is invalid.";
            return false;
        }

        try
        {
            var candidates = new List<(string Path, Version Version)>();
            foreach (var child in _fileSystem.EnumerateDirectories(root))
            {
                var childPath = Path.GetFullPath(child);
                var folder = Path.GetFileName(childPath);
                var candidate = Path.Combine(childPath, name);
                // A folder is kept only if its name parses as a version and the executable inside
                // passes IsSafeCandidate, so app-* folders without the executable are skipped.
                if (WindowPlacementIdentity.TryParseVersionFolder(folder, out var version) && IsSafeCandidate(candidate, root, name))
                    candidates.Add((Path.GetFullPath(candidate), version));
            }

            // The highest Version wins, compared numerically, so app-1.10 beats app-1.9. Equal
            // versions, such as app-1 and app-1.0 (both 1.0), are ordered by path,
            // case-insensitively then ordinally, so the pick is deterministic.
            var selected = candidates
                .OrderByDescending(item => item.Version)
                .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Path, StringComparer.Ordinal)
                .FirstOrDefault();
            // An empty list gives the default tuple, whose Path is null.
            if (selected.Path is null)
            {
                reason = "No current versioned executable was found under the bounded install root.";
                return false;
            }

            executablePath = selected.Path;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // Enumeration or disk errors give false with the exception message appended to the
            // reason.
            reason = "The versioned executable could not be resolved: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks the layout first, then the disk: the root and the version folder must exist as
    /// directories and the executable as a file, none of them a reparse point.
    /// </summary>
    internal bool IsSafeCandidate(string? executablePath, string? installRoot, string? executableName)
    {
        var normalizedPath = WindowPlacementIdentity.NormalizePath(executablePath);
        var normalizedRoot = WindowPlacementIdentity.NormalizePath(installRoot);
        var normalizedName = WindowPlacementIdentity.NormalizeExecutableName(executableName);
        if (!WindowPlacementIdentity.IsRecognizedVersionedPath(normalizedPath, normalizedRoot, normalizedName))
            return false;

        var parent = Path.GetDirectoryName(normalizedPath);
        return parent is not null && IsSafeDirectory(normalizedRoot) && IsSafeDirectory(parent) && IsSafeFile(normalizedPath);
    }

    /// <summary>
    /// Any of the listed file-system exceptions counts as a failed check instead of propagating.
    /// </summary>
    private bool IsSafeDirectory(string path)
    {
        try
        {
            return _fileSystem.DirectoryExists(path) && !IsReparsePoint(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            return false;
        }
    }

    private bool IsSafeFile(string path)
    {
        try
        {
            return _fileSystem.FileExists(path) && !IsReparsePoint(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tests the ReparsePoint attribute bit, which is set on symbolic links and junctions, among
    /// others.
    /// </summary>
    private bool IsReparsePoint(string path) => (_fileSystem.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
