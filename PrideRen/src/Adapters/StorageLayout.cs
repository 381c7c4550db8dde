/*
 * Builds a storage layout from command-line arguments and environment variables, then resolves the
 * settings, cache and log paths. When either of two flags is set, FromArguments asks a root
 * factory for the root directory; otherwise the root stays null and paths fall back to the product
 * data directory.
 */
using System;
using System.IO;
using System.Linq;
using StringTables;

namespace Adapters;

internal sealed partial record StorageLayout(
    bool IsPortableRequested,
    bool IsIsolatedRequested,
    bool IsReadOnlyRequested,
    string? RootDirectory
)
{
    public bool HasAnyFlag => IsPortableRequested || IsIsolatedRequested;

    public bool HasNoFlags => !HasAnyFlag;

    /// <summary>
    /// Unlike HasNoFlags and IsNotFlagged, this also requires that the read-only request is off.
    /// </summary>
    public bool IsStandardMode => !HasAnyFlag && !IsReadOnlyRequested;

    public bool IsNotFlagged => !HasAnyFlag;

    /// <summary>
    /// A null root falls back to the product data directory, the same as for the cache and log
    /// paths.
    /// </summary>
    public string GetSettingsFilePath => Path.Combine(RootDirectory ?? PrideRen.Core.ProductInfo.DataDirectory, StringTable.SettingsFileName());

    public string GetCacheFilePath => Path.Combine(RootDirectory ?? PrideRen.Core.ProductInfo.DataDirectory, StringTable.CacheFileName());

    public string GetLogFilePath => Path.Combine(RootDirectory ?? PrideRen.Core.ProductInfo.DataDirectory, StringTable.LogFileName());

    public static StorageLayout FromArguments(string[] args, global::System.Func<string, string?>? getEnvironmentVariable = null, global::System.Func<string>? createIsolatedRoot = null)
    {
        // Null delegates fall back to the process environment and CreateTempRoot.
        getEnvironmentVariable ??= Environment.GetEnvironmentVariable;
        createIsolatedRoot ??= CreateTempRoot;

        // Arguments match ignoring case, but each variable counts only when exactly "1", so "true"
        // or " 1" does not set it.
        var portable = args.Contains(RalbevanPilotLaunchArguments.IsolatedDataDirectoryArgument, StringComparer.OrdinalIgnoreCase)
            || string.Equals(getEnvironmentVariable(RalbevanPilotLaunchArguments.IsolatedDataEnvironmentVariable), "1", StringComparison.Ordinal)
            || string.Equals(getEnvironmentVariable(RalbevanPilotLaunchArguments.IsolatedDownloadsEnvironmentVariable), "1", StringComparison.Ordinal)
            || string.Equals(getEnvironmentVariable(RalbevanPilotLaunchArguments.KeepAppDataEnvironmentVariable), "1", StringComparison.Ordinal);

        var isolated = args.Contains(RalbevanPilotLaunchArguments.NoTrayIconArgument, StringComparer.OrdinalIgnoreCase);
        var readOnly = args.Contains(RalbevanPilotLaunchArguments.ClearUserDataArgument, StringComparer.OrdinalIgnoreCase);
        // The read-only request alone leaves RootDirectory null.
        var needsRoot = portable | isolated;

        return new StorageLayout(
            IsPortableRequested: portable,
            IsIsolatedRequested: isolated,
            IsReadOnlyRequested: readOnly,
            RootDirectory: needsRoot ? createIsolatedRoot() : null);
    }

    public static string CreateTempRoot()
    {
        var tempRoot = Path.GetTempPath();
        var productDir = RalbevanPilotLaunchArguments.TempProductDirectoryName;
        // Process id plus a 32-hex-digit GUID gives a new path per call; no directory is created
        // here.
        return Path.Combine(tempRoot, productDir, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
    }
}
