/*
 * Assigns each live monitor snapshot at most one saved profile, using four passes of falling
 * certainty. The passes are: an exact stable or hardware ID match; the same model on the same
 * display output for monitors without a reliable serial; a serial-plus-model match; and a weighted
 * score among same-model profiles for a model connected only once. Each accepted profile is
 * removed from one shared remaining list, so later passes cannot reuse it and earlier passes take
 * precedence. The result is indexed like the input snapshots and holds null where no pass matched.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Pairs saved monitor profiles with connected monitors, also when a monitor's stable ID changed.
/// </summary>
public static class MonitorReassociationMatcher
{
    /// <summary>
    /// These weights feed ScoreCandidate, so the highest possible score is 2 + 2 + 1 = 5.
    /// </summary>
    public const int FriendlyNameWeight = 2;
    public const int InputSignatureWeight = 2;
    public const int ResolutionSignatureWeight = 1;
    /// <summary>
    /// For example, a profile matching friendly name and resolution scores 3 and is accepted only
    /// if the runner-up scores at most 1.
    /// </summary>
    public const int MinimumConfirmedScore = 3;
    public const int MinimumScoreMargin = 2;

    public static IReadOnlyList<MonitorProfile> Match(
        IReadOnlyList<MonitorSnapshot> liveSnapshots,
        IReadOnlyList<MonitorProfile> profiles)
    {
        // A copy shared by all passes, so removing matched profiles leaves the caller's list
        // untouched and stops a profile being assigned twice.
        var remainingProfiles = profiles.ToList();
        // Slots stay null until some pass fills them, and unmatched slots are returned as null.
        var result = new MonitorProfile?[liveSnapshots.Count];

        for (var index = 0; index < liveSnapshots.Count; index++)
        {
            var snapshotStableId = liveSnapshots[index].Identity.StableId;
            // Takes the first remaining profile, in input order, whose StableId or
            // HardwareStableId equals the snapshot ID ignoring case. Because it is then removed, a
            // second snapshot with the same ID can only take another profile carrying that ID.
            var exact = remainingProfiles.FirstOrDefault(profile =>
                string.Equals(profile.StableId, snapshotStableId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(profile.HardwareStableId, snapshotStableId, StringComparison.OrdinalIgnoreCase));
            if (exact is null) continue;

            result[index] = exact;
            remainingProfiles.Remove(exact);
        }

        // Monitors without a reliable serial: match the same model on the same display output.
        for (var index = 0; index < liveSnapshots.Count; index++)
        {
            if (result[index] is not null) continue;
            var identity = liveSnapshots[index].Identity;
            // Snapshots with a reliable serial are left for the serial pass.
            if (MonitorIdentityBuilder.HasReliableSerial(identity.SerialNumber)) continue;

            var perOutputCandidates = remainingProfiles
                .Where(profile => !MonitorIdentityBuilder.HasReliableSerial(profile.SerialNumber)
                    && HasSameManufacturerAndProduct(profile, identity)
                    && HasSameDisplayOutput(profile, liveSnapshots[index]))
                .ToList();
            // Zero or several candidates leave the snapshot unresolved rather than guessing.
            if (perOutputCandidates.Count != 1) continue;

            result[index] = perOutputCandidates[0];
            remainingProfiles.Remove(perOutputCandidates[0]);
        }

        // Monitors with a reliable serial: a single serial-to-serial match of the same model is unambiguous.
        for (var index = 0; index < liveSnapshots.Count; index++)
        {
            if (result[index] is not null) continue;
            var identity = liveSnapshots[index].Identity;
            // Only snapshots with a reliable serial are considered, and the profile must have both
            // the same model and the same serial.
            if (!MonitorIdentityBuilder.HasReliableSerial(identity.SerialNumber)) continue;

            var serialCandidates = remainingProfiles
                .Where(profile => HasSameManufacturerAndProduct(profile, identity)
                    && string.Equals(profile.SerialNumber, identity.SerialNumber, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Duplicate profiles with the same serial and model are treated as ambiguous and
            // skipped.
            if (serialCandidates.Count != 1) continue;

            result[index] = serialCandidates[0];
            remainingProfiles.Remove(serialCandidates[0]);
        }

        // A model connected only once without a reliable serial: accept the best-scoring saved profile
        // of that model when its score is high enough and clearly ahead of the runner-up.
        var routeReplacementCandidates = Enumerable.Range(0, liveSnapshots.Count)
            .Where(index => result[index] is null)
            .Where(index => !MonitorIdentityBuilder.HasReliableSerial(liveSnapshots[index].Identity.SerialNumber))
            .Where(index => HasTransientModelRoute(liveSnapshots[index].Identity))
            .GroupBy(index => BuildTransientModelRouteKey(liveSnapshots[index].Identity), StringComparer.OrdinalIgnoreCase);

        // GroupBy buffers the query on first enumeration, so the null-result filter is evaluated
        // before this loop assigns anything.
        foreach (var group in routeReplacementCandidates)
        {
            var indexes = group.ToList();
            // Two serial-less monitors of the same model cannot be told apart, so such a group
            // gets no match here.
            if (indexes.Count != 1) continue;

            var index = indexes[0];
            var identity = liveSnapshots[index].Identity;
            var sharedIdentityCandidates = remainingProfiles
                .Where(profile => HasSameManufacturerAndProduct(profile, identity)
                    && !MonitorIdentityBuilder.HasReliableSerial(profile.SerialNumber))
                .ToList();
            // Unlike the per-output pass, candidates need not share the display output; the score
            // decides instead.
            if (sharedIdentityCandidates.Count == 0) continue;

            var ranked = sharedIdentityCandidates
                .Select(profile => (Profile: profile, Score: ScoreCandidate(profile, liveSnapshots[index])))
                .OrderByDescending(entry => entry.Score)
                .ToList();
            // With a single candidate the runner-up counts as 0, so that candidate only needs a
            // score of at least 3.
            var secondBestScore = ranked.Count > 1 ? ranked[1].Score : 0;

            // Scores 4 and 2 pass (margin 2), while 4 and 3 fail. Equal top scores always fail the
            // margin.
            if (ranked[0].Score >= MinimumConfirmedScore &&
                ranked[0].Score - secondBestScore >= MinimumScoreMargin)
            {
                result[index] = ranked[0].Profile;
                remainingProfiles.Remove(ranked[0].Profile);
            }
        }

        return result;
    }

    /// <summary>
    /// Without both values the grouping key would collapse unrelated monitors together, so such
    /// snapshots are excluded.
    /// </summary>
    private static bool HasTransientModelRoute(MonitorIdentity identity)
    {
        return !string.IsNullOrWhiteSpace(identity.Manufacturer) &&
               !string.IsNullOrWhiteSpace(identity.ProductCode);
    }

    private static string BuildTransientModelRouteKey(MonitorIdentity identity)
    {
        // The normalized manufacturer and product code are joined with a bar and grouped ignoring
        // case.
        return MonitorIdentityBuilder.Normalize(identity.Manufacturer) + "|" +
               MonitorIdentityBuilder.Normalize(identity.ProductCode);
    }

    private static bool HasSameManufacturerAndProduct(MonitorProfile profile, MonitorIdentity identity)
    {
        // A blank manufacturer or product code on the profile never matches, even when the live
        // identity is blank too.
        return !string.IsNullOrWhiteSpace(profile.Manufacturer) &&
               !string.IsNullOrWhiteSpace(profile.ProductCode) &&
               string.Equals(profile.Manufacturer, identity.Manufacturer, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(profile.ProductCode, identity.ProductCode, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasSameDisplayOutput(MonitorProfile profile, MonitorSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(profile.LastKnownDisplayPath) ||
            !string.Equals(
                profile.LastKnownDisplayPath,
                snapshot.Identity.DisplayPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(profile.LastKnownDeviceName)) return false;

        // The stored name must equal RouteKey\PhysicalIndex or start with it plus a backslash. For
        // example, "R\1" accepts "R\1" and "R\1\x" but not "R\10".
        var expectedDeviceName = $@"{snapshot.RouteKey}\{snapshot.PhysicalIndex}";
        return string.Equals(profile.LastKnownDeviceName, expectedDeviceName, StringComparison.OrdinalIgnoreCase) ||
               profile.LastKnownDeviceName.StartsWith(expectedDeviceName +@"\", StringComparison.OrdinalIgnoreCase);
    }

    public static int ScoreCandidate(MonitorProfile profile, MonitorSnapshot snapshot)
    {
        var score = 0;

        // Blank stored values earn nothing, so a profile with no recorded details scores 0.
        if (!string.IsNullOrWhiteSpace(profile.LastKnownFriendlyName) &&
            string.Equals(profile.LastKnownFriendlyName, snapshot.Identity.FriendlyName, StringComparison.OrdinalIgnoreCase))
        {
            score += FriendlyNameWeight;
        }

        var inputSignature = BuildInputSignature(snapshot.Capabilities.InputSources);
        if (!string.IsNullOrWhiteSpace(profile.LastKnownInputSignature) &&
            string.Equals(profile.LastKnownInputSignature, inputSignature, StringComparison.OrdinalIgnoreCase))
        {
            score += InputSignatureWeight;
        }

        var resolutionSignature = BuildResolutionSignature(snapshot.Resolution);
        if (!string.IsNullOrWhiteSpace(profile.LastKnownResolutionSignature) &&
            string.Equals(profile.LastKnownResolutionSignature, resolutionSignature, StringComparison.OrdinalIgnoreCase))
        {
            score += ResolutionSignatureWeight;
        }

        return score;
    }

    public static string? BuildInputSignature(IReadOnlyList<InputSource>? inputSources)
    {
        // Distinct codes are sorted and written as two-digit uppercase hex joined by commas; for
        // example, codes 15, 3, 15 give "03,0F". An empty or null list yields null, which never
        // matches a non-blank stored signature.
        return inputSources is null || inputSources.Count == 0
            ? null
            : string.Join(',', inputSources.Select(source => source.Code).Distinct().OrderBy(code => code)
                .Select(code => $"{code:X2}"));
    }

    public static string? BuildResolutionSignature(ResolutionState? resolution)
    {
        // Gives a label such as "1920x1080" from the current mode only.
        return resolution is null ? null : $"{resolution.Current.Width}x{resolution.Current.Height}";
    }
}
