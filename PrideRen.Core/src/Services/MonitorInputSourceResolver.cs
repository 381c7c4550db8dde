/*
 * Prepares the input-source lists shown for a monitor: hiding and custom ordering, a check for
 * when detection needs the user's review, wizard candidates merged from detection, profile and
 * standard suggestions, and snapshot cleanup when the capability list is only a fallback.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed record InputSourceResolution(
    IReadOnlyList<InputSource> Inputs,
    string? Diagnostic,
    bool IsAuthoritativeOverride);

public static class MonitorInputSourceResolver
{
    /// <summary>
    /// A null hidden list keeps every input.
    /// </summary>
    public static IReadOnlyList<InputSource> VisibleInputs(
        IEnumerable<InputSource> inputs,
        IEnumerable<byte>? hiddenInputCodes)
        => inputs.Where(input => hiddenInputCodes?.Contains(input.Code) != true).ToArray();

    public static IReadOnlyList<InputSource> OrderByCustom(
        IEnumerable<InputSource> inputs,
        IReadOnlyList<byte>? order)
    {
        InputSource[] values = inputs.ToArray();
        if (order is null || order.Count == 0)
        {
            return values.OrderBy(input => input.Code).ToArray();
        }

        // Rank is an input's first position in order, and duplicates keep the earlier index.
        // Example: order [0x11, 0x0F] with codes 0x0F, 0x11, 0x12 yields 0x11, 0x0F, 0x12, with
        // unlisted codes last by code.
        Dictionary<byte, int> priority = new();
        for (int index = 0; index < order.Count; index++)
        {
            priority.TryAdd(order[index], index);
        }

        return values
            .OrderBy(input => priority.TryGetValue(input.Code, out int rank) ? rank : int.MaxValue)
            .ThenBy(input => input.Code)
            .ToArray();
    }

    /// <summary>
    /// Returns the announced list unchanged, with no diagnostic and no override.
    /// </summary>
    public static InputSourceResolution Resolve(
        string? manufacturer,
        string? productCode,
        IReadOnlyList<InputSource> announcedInputs)
        => new(announcedInputs, Diagnostic: null, IsAuthoritativeOverride: false);

    public static bool NeedsInputDetectionReview(
        MonitorSnapshot snapshot,
        MonitorProfile? profile)
    {
        // Without DDC/CI no review is needed, whatever the profile holds.
        if (!snapshot.Capabilities.SupportsDdcCi)
        {
            return false;
        }

        if (snapshot.Capabilities.InputSourcesAreFallback)
        {
            return true;
        }

        if (snapshot.Capabilities.SupportsInputSource &&
            snapshot.Capabilities.InputSources.Count == 0)
        {
            return true;
        }

        // Custom inputs trigger review only when detection found inputs yet none of them shares a
        // code with a custom input.
        if (profile?.CustomInputs is { Count: > 0 } customInputs &&
            snapshot.Capabilities.InputSources.Count > 0)
        {
            if (!customInputs.Any(input => snapshot.Capabilities.InputSources.Any(
                    detected => detected.Code == input.Code)))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyList<InputSource> BuildWizardCandidates(
        MonitorSnapshot snapshot,
        MonitorProfile? profile)
    {
        List<RejectedInputSuggestion> rejectedSuggestions =
            profile?.RejectedInputSuggestions ?? [];
        bool IsRejected(InputSource input)
            => rejectedSuggestions.Any(rejected =>
                rejected.Code == input.Code &&
                string.Equals(
                    rejected.SuggestedName,
                    input.Name,
                    StringComparison.Ordinal));
        // Custom entries come after detected ones, so Last keeps the profile's entry for a shared
        // code. Rejection then matches code and exact name, and a rejected survivor removes that
        // code from the merged list.
        List<InputSource> candidates = snapshot.Capabilities.InputSources
            .Concat(profile?.CustomInputs ?? [])
            .GroupBy(input => input.Code)
            .Select(group => group.Last())
            .Where(input => !IsRejected(input))
            .ToList();

        bool hasOnlyFallbackOrNoCandidates =
            snapshot.Capabilities.InputSourcesAreFallback ||
            candidates.Count == 0;
        if (hasOnlyFallbackOrNoCandidates)
        {
            HashSet<byte> existingCodes = candidates
                .Select(input => input.Code)
                .ToHashSet();
            foreach (InputSource suggestion in
                CapabilitiesParser.CreateStandardSuggestions())
            {
                // Add returns false for codes already present, so suggestions never duplicate a
                // code.
                if (!IsRejected(suggestion) &&
                    existingCodes.Add(suggestion.Code))
                {
                    candidates.Add(suggestion);
                }
            }
        }

        return OrderByCustom(candidates, profile?.InputOrder);
    }

    /// <summary>
    /// Only a DDC read of the current input replaces the state; otherwise the prior state is
    /// returned unchanged.
    /// </summary>
    public static InputState ResolveInputState(
        InputState current,
        MonitorSnapshot snapshot,
        DateTimeOffset? observedAt = null)
        => snapshot.CurrentInput is { } currentInput
            ? new InputState(
                currentInput,
                InputStateSource.ConfirmedDdcRead,
                observedAt ?? DateTimeOffset.UtcNow)
            : current;

    public static MonitorSnapshot StabilizeFallback(
        MonitorSnapshot snapshot,
        MonitorSnapshot? previous = null)
    {
        // Inferred inputs are discarded first, so the later branches only use a confirmed current
        // input.
        if (snapshot.CurrentInputIsInferred)
        {
            snapshot = snapshot with
            {
                CurrentInput = null,
                CurrentInputIsInferred = false
            };
        }

        if (!snapshot.Capabilities.InputSourcesAreFallback)
        {
            return snapshot;
        }

        IReadOnlyList<InputSource> inputs;
        // Prefers the last non-fallback detected list. The fallback flag stays set because only
        // InputSources is replaced.
        if (previous is not null &&
            !previous.Capabilities.InputSourcesAreFallback &&
            previous.Capabilities.InputSources.Count > 0)
        {
            inputs = previous.Capabilities.InputSources;
        }
        else if (snapshot.CurrentInput is { } currentInput)
        {
            // Keeps just the fallback entry for the current code, or builds fallback sources for
            // that code if none matches.
            inputs = snapshot.Capabilities.InputSources
                .FirstOrDefault(input => input.Code == currentInput)
                is { } current
                    ? [current]
                    : CapabilitiesParser.CreateFallbackInputSources(currentInput);
        }
        else
        {
            // With no current input and no earlier list, the list is empty.
            inputs = [];
        }

        return snapshot with
        {
            Capabilities = snapshot.Capabilities with
            {
                InputSources = inputs
            }
        };
    }
}
