namespace AppLocalization;

/// <summary>
/// The name some view models look text up by; each member forwards to App.Desktop.Localizer.
/// </summary>
internal static class Localizer
{
    public static string Get(string key, params object?[] args) => global::App.Desktop.Localizer.Get(key, args);

    public static string Format(string key, params object?[] args) => global::App.Desktop.Localizer.Format(key, args);

    public static string Translate(string key) => global::App.Desktop.Localizer.Translate(key);
}
