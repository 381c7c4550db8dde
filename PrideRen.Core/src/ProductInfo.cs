namespace PrideRen.Core;

/// <summary>Where the program keeps its data, and the one-time clean-up of older installs.</summary>
public static class ProductInfo
{
    public const string ProductName = "PrideRen";

    /// <summary>Per-user data folder: settings, caches and logs.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);

    /// <summary>Where older versions kept their data (the roaming profile).</summary>
    public static string LegacyDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);

    /// <summary>
    /// Moves the files of an older install into the data folder, unless the data folder already
    /// holds settings. Returns true when files were moved. Null arguments take the default folders.
    /// </summary>
    public static bool MigrateLegacyData(string? legacyDirectory, string? dataDirectory)
    {
        legacyDirectory ??= LegacyDataDirectory;
        dataDirectory ??= DataDirectory;
        if (!Directory.Exists(legacyDirectory)
            || string.Equals(Path.GetFullPath(legacyDirectory), Path.GetFullPath(dataDirectory), StringComparison.OrdinalIgnoreCase)
            || File.Exists(Path.Combine(dataDirectory, "settings.json")))
        {
            return false;
        }

        Directory.CreateDirectory(dataDirectory);
        var moved = false;
        foreach (var source in Directory.EnumerateFiles(legacyDirectory))
        {
            var destination = Path.Combine(dataDirectory, Path.GetFileName(source));
            if (!File.Exists(destination))
            {
                File.Move(source, destination);
                moved = true;
            }
        }

        return moved;
    }

    /// <summary>
    /// Deletes licence files that older versions left in the data folder; each file that can't be
    /// deleted is reported and skipped.
    /// </summary>
    public static void RemoveLegacyLicenseFiles(string directory, Action<Exception>? onFailure)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(directory, "license*"))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                onFailure?.Invoke(exception);
            }
        }
    }
}
