/*
 * Loads release notes from a JSON resource embedded in the assembly and replaces each note's text
 * with its translation for the current UI language. Current then picks the note whose version
 * equals the running assembly's three-part version. A missing resource, an unreadable resource, a
 * missing assembly version or no matching note each throws InvalidOperationException.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using App.Desktop;

namespace PrideRen.App;

internal sealed record ReleaseNote(
    string Version,
    string Date,
    string Title,
    string Introduction,
    IReadOnlyList<ReleaseNoteChange> Changes,
    IReadOnlyDictionary<string, ReleaseNoteTranslation>? Translations = null)
{
    public ReleaseNote Localize(string language)
    {
        // A null Translations map or a missing language key makes the comparison with true fail,
        // so the untranslated note is returned. Otherwise `with` copies the note, keeping Version
        // and Translations.
        if (Translations?.TryGetValue(language, out var translation) != true) return this;
        return this with
        {
            Date = translation.Date,
            Title = translation.Title,
            Introduction = translation.Introduction,
            Changes = translation.Changes,
        };
    }
}

internal sealed record ReleaseNotesDocument(IReadOnlyList<ReleaseNote> Versions);

internal static class ReleaseNotesCatalog
{
    private const string ResourceName = "PrideRen.App.ReleaseNotes.json";

    /// <summary>
    /// Each access reopens the resource, deserializes it and localizes it again, so nothing is
    /// cached between calls.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> All
    {
        get
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("Release notes resource not found.");
            var document = JsonSerializer.Deserialize<ReleaseNotesDocument>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("Release notes resource invalid.");
            var language = Localizer.CurrentCulture().TwoLetterISOLanguageName;
            return document.Versions.Select(note => note.Localize(language)).ToArray();
        }
    }

    public static ReleaseNote Current
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                ?? throw new InvalidOperationException("Current assembly version unavailable.");
            return All.FirstOrDefault(note => string.Equals(note.Version, version, StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"Release notes are missing for {version}.");
        }
    }
}
