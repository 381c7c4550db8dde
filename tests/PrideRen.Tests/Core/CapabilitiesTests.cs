/*
 * Tests CapabilitiesParser and MonitorInputSourceResolver. The parser reads a monitor capabilities
 * string into adjustable features and input sources. The resolver merges detected inputs with the
 * profile's custom inputs, rejected suggestions and order to build the wizard's candidate list. It
 * also decides when input detection should be reviewed and how a fallback input list is
 * stabilized.
 */
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class CapabilitiesTests
{
    /// <summary>
    /// The vcp list holds two-digit hex codes, some followed by a parenthesised list of values;
    /// code 60 lists 11 twice.
    /// </summary>
    private const string Capabilities =
        "(prot(monitor)type(lcd)model(X27)cmds(01 02 03)vcp(02 04 10 12 14(05 06 08 0B) 16 60(11 0F 11 13) 62 87 DC)mccs_ver(2.2))";

    [Fact]
    public void Known_continuous_features_are_read_from_the_vcp_list_in_code_order()
    {
        var features = CapabilitiesParser.ParseAdjustableFeatures(Capabilities);

        // Of the listed codes only 10, 12, 16, 62 and 87 come back, in the order they appear in
        // the string.
        Assert.Equal([0x10, 0x12, 0x16, 0x62, 0x87], features.Select(feature => feature.Opcode));
        Assert.Equal(("Brightness", FeatureKind.Continuous), (features[0].Name, features[0].Kind));
    }

    [Theory]
    [InlineData("vcp(100 1000 10)")] // longer hex runs are not op codes
    [InlineData("vcp(14(10) 10)")] // allowed values are not op codes
    public void Only_two_digit_codes_in_the_list_itself_count(string capabilities)
    {
        Assert.Equal([0x10], CapabilitiesParser.ParseAdjustableFeatures(capabilities).Select(feature => feature.Opcode));
    }

    [Fact]
    public void Input_sources_come_from_the_values_of_vcp_60_without_duplicates()
    {
        var inputs = CapabilitiesParser.ParseInputSources(Capabilities);

        // Code 60's values 11 0F 11 13 give three inputs: the repeated 11 is dropped, order is
        // kept, and 13, having no standard name, is labelled by its hex code.
        Assert.Equal(
            [new InputSource(0x11, "HDMI 1"), new InputSource(0x0F, "DisplayPort 1"), new InputSource(0x13, "Input 0x13")],
            inputs);
    }

    /// <summary>
    /// Rows: no string; no vcp list; a space before the parenthesis; 160 and 600, which contain 60
    /// but are other codes; a missing closing parenthesis.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("prot(monitor)")]
    [InlineData("vcp (60(11))")]
    [InlineData("vcp(160(11) 600(0F))")]
    [InlineData("vcp(60(11 0F)")]
    public void Missing_spaced_unbalanced_or_lookalike_input_lists_give_no_inputs(string? capabilities)
    {
        Assert.Empty(CapabilitiesParser.ParseInputSources(capabilities));
    }

    [Fact]
    public void Wizard_candidates_merge_custom_inputs_drop_rejected_ones_and_follow_the_custom_order()
    {
        var snapshot = Snapshots.Monitor("m", inputs: [new InputSource(0x0F, "DisplayPort 1"), new InputSource(0x11, "HDMI 1"), new InputSource(0x12, "HDMI 2")]);
        var profile = new MonitorProfile
        {
            StableId = "m",
            CustomInputs = [new InputSource(0x11, "Console", true)],
            RejectedInputSuggestions = [new RejectedInputSuggestion(0x12, "HDMI 2")],
            InputOrder = [0x11, 0x11],
        };

        var candidates = MonitorInputSourceResolver.BuildWizardCandidates(snapshot, profile);

        // The custom 0x11 "Console" replaces the detected HDMI 1, and the rejected 0x12 is
        // dropped. The doubled 0x11 in InputOrder puts it first only once, then DisplayPort 1
        // follows.
        Assert.Equal([new InputSource(0x11, "Console", true), new InputSource(0x0F, "DisplayPort 1")], candidates);
    }

    [Fact]
    public void A_fallback_list_is_filled_with_standard_suggestions_in_code_order()
    {
        var snapshot = Snapshots.Monitor("m", inputs: [new InputSource(0x11, "HDMI 1")], inputsAreFallback: true);
        var profile = new MonitorProfile { StableId = "m", RejectedInputSuggestions = [new RejectedInputSuggestion(0x01, "VGA 1")] };

        var candidates = MonitorInputSourceResolver.BuildWizardCandidates(snapshot, profile);

        // The detected 0x11 is joined by the standard suggestions, minus the rejected 0x01, and
        // the result is sorted by code.
        Assert.Equal([0x03, 0x0F, 0x11, 0x12], candidates.Select(input => input.Code));
    }

    [Theory]
    [InlineData(false, false, 1, null, false)] // no DDC/CI
    [InlineData(true, true, 1, null, true)] // fallback list
    [InlineData(true, false, 0, null, true)] // input control but no inputs
    [InlineData(true, false, 1, (byte)0x12, true)] // custom inputs share no code
    [InlineData(true, false, 1, (byte)0x11, false)]
    public void Input_detection_review_is_asked_for_when_detection_looks_wrong(
        bool ddc, bool fallback, int inputCount, byte? customCode, bool expected)
    {
        // Zero inputs gives an empty list; otherwise the single detected input is 0x11.
        var snapshot = Snapshots.Monitor("m", supportsDdc: ddc, inputsAreFallback: fallback,
            inputs: inputCount == 0 ? [] : [new InputSource(0x11, "HDMI 1")]);
        var profile = new MonitorProfile { StableId = "m", CustomInputs = customCode is { } code ? [new InputSource(code, "Custom", true)] : [] };

        Assert.Equal(expected, MonitorInputSourceResolver.NeedsInputDetectionReview(snapshot, profile));
    }

    [Fact]
    public void Stabilizing_a_fallback_keeps_the_previous_real_list_or_only_the_current_input()
    {
        var fallback = Snapshots.Monitor("m", inputs: CapabilitiesParser.CreateStandardSuggestions(), inputsAreFallback: true, currentInput: 0x0F);
        var previous = Snapshots.Monitor("m", inputs: [new InputSource(0x11, "HDMI 1"), new InputSource(0x1B, "USB-C")]);
        // Same fallback snapshot, but with a current input of 0x11 that is marked as inferred.
        var inferred = fallback with { CurrentInput = 0x11, CurrentInputIsInferred = true };

        // With a previous real list, that list is kept. Without one, only the current 0x0F
        // remains. With an inferred current input, neither the current input nor any inputs
        // remain.
        Assert.Equal(previous.Capabilities.InputSources, MonitorInputSourceResolver.StabilizeFallback(fallback, previous).Capabilities.InputSources);
        Assert.Equal([new InputSource(0x0F, "DisplayPort 1")], MonitorInputSourceResolver.StabilizeFallback(fallback).Capabilities.InputSources);
        var stabilized = MonitorInputSourceResolver.StabilizeFallback(inferred);
        Assert.Null(stabilized.CurrentInput);
        Assert.Empty(stabilized.Capabilities.InputSources);
    }
}
