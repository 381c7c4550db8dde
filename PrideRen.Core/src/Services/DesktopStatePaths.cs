namespace PrideRen.Core.Services;

/// <summary>Names of the log folder under the data folder and of the active log file.</summary>
internal static class DesktopStatePaths
{
    public const string LogDirectoryName = "Logs";
    public const string CurrentFileName = "app.log";
}
