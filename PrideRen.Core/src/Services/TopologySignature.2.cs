namespace PrideRen.Core.Services;

public static class TopologySignature
{
    public static string Compute(IEnumerable<string> stableIds)
        => string.Join('|', stableIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.ToUpperInvariant())
            .OrderBy(id => id, StringComparer.Ordinal));
}
