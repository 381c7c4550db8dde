using System.Globalization;
using PrideRen.Core.Models;

namespace App.Desktop;

/// <summary>
/// The names the program's newer files look text up by. Each forwards to Adapters.Localizer, which
/// holds the language tables: a lookup without arguments translates the key, one with arguments
/// also formats it with the current culture.
/// </summary>
internal static class Localizer
{
    /// <summary>Key of the text a hotkey box shows while it captures a gesture.</summary>
    public static string HotkeyCapturing => nameof(HotkeyCapturing);

    public static string Get(string key, params object?[] args) => Lookup(key, args);

    public static string Format(string key, params object?[] args) => Lookup(key, args);

    public static string GetString(string key, params object?[] args) => Lookup(key, args);

    public static string Localize(string key, params object?[] args) => Lookup(key, args);

    public static string Tr(string key, params object?[] args) => Lookup(key, args);

    public static string Translate(string key) => Adapters.Localizer.Translate(key);

    public static string Text(string key) => Adapters.Localizer.Translate(key);

    public static string Of(string key) => Adapters.Localizer.Translate(key);

    public static CultureInfo CurrentCulture() => Adapters.Localizer.GetCulture;

    public static void ApplyLanguage(AppLanguage language) => Adapters.Localizer.ApplyLanguage(language);

    public static void SetLanguage(AppLanguage language) => Adapters.Localizer.ApplyLanguage(language);

    private static string Lookup(string key, object?[] args) =>
        args.Length == 0 ? Adapters.Localizer.Translate(key) : Adapters.Localizer.TranslateFormat(key, args!);
}
