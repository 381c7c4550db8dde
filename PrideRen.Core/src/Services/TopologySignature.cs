namespace PrideRen.Core.Services;

/// <summary>Signature of the display topology, built from the stable display identities.</summary>
public static class TopologySignature
{
    /// <summary>Joins the non-blank stable ids, upper-cased and ordinally sorted, with '|'.</summary>
    public static string Compute(IEnumerable<string> stableIds)
    {
        // Upper-casing before the ordinal sort makes the signature ignore id case and input order.
        // Duplicate ids are kept.
        return string.Join('|', stableIds.Where(static id => !string.IsNullOrWhiteSpace(id)).Select(static id => id.ToUpperInvariant()).OrderBy(static id => id, StringComparer.Ordinal));
    }
}
