using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed record MonitorProfileRouteResolutionResult(
    IReadOnlyList<MonitorProfile> Profiles,
    IReadOnlyList<MonitorProfile> Superseded);

public static class MonitorProfileRouteResolution
{
    // Records, from the current live routes, which saved profile owns each live connection path. The owner's id is
    // stored on the losing profiles, and every changed profile is returned.
    public static IReadOnlyList<MonitorProfile> RecordProvenRouteOwnership(
        IReadOnlyList<MonitorProfile> profiles,
        IReadOnlyDictionary<string, string> liveRoutes)
    {
        var results = new List<MonitorProfile>();
        // Profiles whose StableId is shared by another profile, ignoring case, are left out of
        // this lookup, so an ambiguous id is never cleared, never treated as an owner, and never
        // recorded as a winner.
        var profilesByStableId = profiles
            .GroupBy(profile => profile.StableId, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(
                group => group.Key,
                group => group.Single(),
                StringComparer.OrdinalIgnoreCase);

        // First clear stale provenance on profiles that now own a live route themselves. The next loop may install the
        // single recovered owner as the new verified provenance.
        foreach (var liveStableId in liveRoutes.Keys)
        {
            if (!profilesByStableId.TryGetValue(liveStableId, out var owner)
                    || owner.RouteClaimSupersededBy is null)
            {
                continue;
            }

            owner.RouteClaimSupersededBy = null;
            results.Add(owner);
        }

        // If one live path is claimed by exactly one known profile, every other profile with that stored path is
        // proven to be the stale duplicate for the current route set.
        var ownersByLivePath = liveRoutes
            .Where(route => NormalizeDisplayPath(route.Value).Length > 0)
            .GroupBy(route => NormalizeDisplayPath(route.Value), StringComparer.OrdinalIgnoreCase);
        foreach (var ownerGroup in ownersByLivePath)
        {
            // A path reported by two or more live routes has no single proven owner, so no profile
            // on it is marked.
            if (ownerGroup.Count() != 1)
            {
                continue;
            }

            var displayPath = ownerGroup.Key;
            // The live route's id must match exactly one saved profile; otherwise nothing on this
            // path is marked.
            var ownerWasMatched = profilesByStableId.TryGetValue(ownerGroup.Single().Key, out var owner);
            if (!ownerWasMatched)
            {
                continue;
            }

            foreach (var profile in profiles)
            {
                // Profiles already pointing at this owner are skipped so that unchanged profiles
                // are not returned as changes.
                if (ReferenceEquals(profile, owner)
                    || liveRoutes.Keys.Any(id => string.Equals(id, profile.StableId, StringComparison.OrdinalIgnoreCase))
                    || !string.Equals(
                        NormalizeDisplayPath(profile.LastKnownDisplayPath),
                        displayPath,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(profile.RouteClaimSupersededBy, owner!.StableId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                profile.RouteClaimSupersededBy = owner.StableId;
                results.Add(profile);
            }
        }

        return results;
    }

    public static MonitorProfileRouteResolutionResult Resolve(IReadOnlyList<MonitorProfile> profiles)
    {
        var superseded = new List<MonitorProfile>();
        foreach (var group in profiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.LastKnownDisplayPath))
            .GroupBy(
                profile => NormalizeDisplayPath(profile.LastKnownDisplayPath),
                StringComparer.OrdinalIgnoreCase))
        {
            var protocolDuplicates = group.ToArray();
            if (protocolDuplicates.Length < 2)
            {
                continue;
            }

            // Within one shared path, only profiles whose recorded winner is also present are dropped, and only when
            // exactly one profile remains for that path.
            var supersededCopies = protocolDuplicates
                .Where(profile => IsSupersededWithin(profile, protocolDuplicates))
                .ToArray();
            // Copies are dropped only when exactly one survivor remains. With three copies and two
            // superseded, both are dropped; with only one superseded, all three are kept.
            if (supersededCopies.Length == 0 || protocolDuplicates.Length - supersededCopies.Length != 1)
            {
                continue;
            }

            superseded.AddRange(supersededCopies);
        }

        if (superseded.Count == 0)
        {
            // The caller's list instance is returned unchanged when nothing is dropped.
            return new MonitorProfileRouteResolutionResult(profiles, Array.Empty<MonitorProfile>());
        }

        return new MonitorProfileRouteResolutionResult(
            profiles.Where(profile => !superseded.Contains(profile)).ToArray(),
            superseded);
    }

    /// <summary>
    /// Null or whitespace becomes empty. Otherwise the value is trimmed and upper-cased, so "  abc
    /// " becomes "ABC".
    /// </summary>
    public static string NormalizeDisplayPath(string? path)
        => string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim().ToUpperInvariant();

    /// <summary>
    /// A profile naming itself as winner, or naming a winner outside this path group, does not
    /// count as superseded.
    /// </summary>
    private static bool IsSupersededWithin(MonitorProfile profile, IReadOnlyList<MonitorProfile> candidates)
        => !string.IsNullOrWhiteSpace(profile.RouteClaimSupersededBy)
            && !string.Equals(
                profile.RouteClaimSupersededBy,
                profile.StableId,
                StringComparison.OrdinalIgnoreCase)
            && candidates.Any(other =>
                !ReferenceEquals(other, profile)
                && string.Equals(
                    other.StableId,
                    profile.RouteClaimSupersededBy,
                    StringComparison.OrdinalIgnoreCase));
}
