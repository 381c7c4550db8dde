/*
 * Holds a schema version and the list of gamma state entries.
 */
namespace PrideRen.Core.Models;

public sealed record SoftwareGammaStateDocument(
    int SchemaVersion,
    IReadOnlyList<SoftwareGammaStateEntry> Entries);
