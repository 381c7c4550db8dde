/*
 * Immutable records for translated release notes: date, title, introduction and a list of titled
 * changes.
 */
using System.Text.Json;

namespace PrideRen.App;

internal sealed record ReleaseNoteTranslation(
    string Date,
    string Title,
    string Introduction,
    IReadOnlyList<ReleaseNoteChange> Changes);

internal sealed record ReleaseNoteChange(string Title, string Description);
