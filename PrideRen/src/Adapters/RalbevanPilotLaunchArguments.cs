// Holder of the program's launch argument and environment variable names (hidden strings): each
// member returns its own name as a neutral placeholder.
namespace Adapters;

internal static class RalbevanPilotLaunchArguments
{
    public static string ClearUserDataArgument => nameof(ClearUserDataArgument);
    public static string IsolatedDataDirectoryArgument => nameof(IsolatedDataDirectoryArgument);
    public static string IsolatedDataEnvironmentVariable => nameof(IsolatedDataEnvironmentVariable);
    public static string IsolatedDownloadsEnvironmentVariable => nameof(IsolatedDownloadsEnvironmentVariable);
    public static string KeepAppDataEnvironmentVariable => nameof(KeepAppDataEnvironmentVariable);
    public static string NoTrayIconArgument => nameof(NoTrayIconArgument);
    public static string TempProductDirectoryName => nameof(TempProductDirectoryName);
    public static string SimulationArgument => nameof(SimulationArgument);
    public static string SafeModeArgument => nameof(SafeModeArgument);
    public static string BrandingVersionArgumentPrefix => nameof(BrandingVersionArgumentPrefix);
    public static string InitializeArgument => nameof(InitializeArgument);
    public static string WaitForExitArgument => nameof(WaitForExitArgument);
    public static string SoftwareGammaStateFileName => nameof(SoftwareGammaStateFileName);
}
