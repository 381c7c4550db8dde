/*
 * Reads release notes from a JSON resource embedded in the assembly and picks the entry whose
 * version matches the running assembly's version. A missing resource, an empty document, an absent
 * assembly version or no matching note each throws InvalidOperationException.
 */
using StringTables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace PrideRen.App;

internal sealed record ReleaseNoteChange(string Title, string Description);

internal sealed record ReleaseNote(string Version, string Date, string Title, string Introduction, IReadOnlyList<ReleaseNoteChange> Changes);

internal sealed record ReleaseNotesDocument(IReadOnlyList<ReleaseNote> Versions);

internal static class ReleaseNotesCatalog
{
    private const string ResourceName = "PrideRen.App.ReleaseNotes.json";

    /// <summary>
    /// Each read opens and parses the resource again with nothing cached, so every use of Current
    /// also reparses it.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> All
    {
        get
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName) ?? throw new InvalidOperationException(StringTable.w());
            // Case-insensitive names let lowercase JSON keys such as versions bind to the
            // PascalCase record parameters.
            JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
            return (JsonSerializer.Deserialize<ReleaseNotesDocument>(stream, options) ?? throw new InvalidOperationException(StringTable.X())).Versions;
        }
    }

    public static ReleaseNote Current
    {
        get
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? throw new InvalidOperationException(StringTable.x());
            return All.FirstOrDefault(note => string.Equals(note.Version, version, StringComparison.Ordinal)) ?? throw new InvalidOperationException($"{StringTable.Y()}{version}{StringTable.y()}");
        }
    }
}
