using UiStrings = global::Resources.UiStrings;

namespace PrideRen.App.SystemServices;

/// <summary>The program's version as shown to the user: major.minor.build.</summary>
internal static class AppVersionInfo
{
    public static string GetDisplayVersion() =>
        typeof(AppVersionInfo).Assembly.GetName().Version?.ToString(3) ?? UiStrings.UnknownVersion();
}
