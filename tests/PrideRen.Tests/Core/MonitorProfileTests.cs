/*
 * Covers how saved monitor profiles are tied back to live monitors. ProfileAwareMonitorService
 * renames detected monitors to their saved ids and translates ids back on control calls.
 * MonitorReassociationMatcher pairs live snapshots with profiles by hardware id, then output, then
 * serial, then a similarity score. MonitorProfileRouteResolution marks, and later drops, profiles
 * whose display path is proven to belong to another live profile. Stable-id building and
 * friendly-name choice are checked last.
 */
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class MonitorProfileTests
{
    /// <summary>
    /// Every profile shares manufacturer ACM and product 1234 with the default snapshot. Only
    /// serial, path, device name and fields set afterwards tell them apart.
    /// </summary>
    private static MonitorProfile Profile(string stableId, string? serial = null, string? path = null, string? device = null) => new()
    {
        StableId = stableId,
        Manufacturer = "ACM",
        ProductCode = "1234",
        SerialNumber = serial,
        LastKnownDisplayPath = path,
        LastKnownDeviceName = device,
    };

    [Fact]
    public async Task Detection_reports_the_saved_profile_id_and_control_reaches_the_live_hardware_id()
    {
        var monitors = new FakeMonitors();
        monitors.Detected.Add(Snapshots.Monitor("hw_after_cable_move", displayPath: "path-1", routeKey: "route", physicalIndex: 0, friendlyName: "Desk"));
        // Both path and device name equal the live snapshot's, whose device name the snapshot
        // builder forms as route\0.
        var profile = Profile("mon_saved", path: "path-1", device: @"route\0");
        var service = new ProfileAwareMonitorService(monitors, monitors, new AppSettings { Monitors = [profile] });

        var detected = Assert.Single(await service.DetectAsync());
        // The saved id is accepted here and mapped to the live hardware id for the write, as the
        // first Calls entry shows, while the result still names the saved id.
        var result = await service.SetBrightnessAsync("mon_saved", 40);
        var (unknown, _) = await service.GetBrightnessAsync("mon_unknown");

        Assert.Equal("mon_saved", detected.Identity.StableId);
        // Detection writes back onto the profile the current hardware id and the live friendly
        // name.
        Assert.Equal("hw_after_cable_move", profile.HardwareStableId);
        Assert.Equal("Desk", profile.LastKnownFriendlyName);
        Assert.Equal("mon_saved", result.MonitorId);
        // An unknown id costs one more detection and then passes through unchanged.
        Assert.Equal(2, monitors.DetectCount);
        Assert.Equal(["set brightness hw_after_cable_move 40", "get brightness mon_unknown"], monitors.Calls);
        Assert.Equal(MonitorOperationStatus.Unavailable, unknown.Status);
    }

    [Fact]
    public async Task A_reassociation_key_rebuilds_the_stable_id_from_the_key()
    {
        var monitors = new FakeMonitors();
        monitors.Detected.Add(Snapshots.Monitor("hw_1"));
        var profile = Profile("hw_1");
        // With a reassociation key set, the reported id is built from the key alone, with every
        // other identity part passed as null.
        profile.ReassociationKey = "desk-left";
        var service = new ProfileAwareMonitorService(monitors, monitors, new AppSettings { Monitors = [profile] });

        var identity = Assert.Single(await service.DetectAsync()).Identity;

        Assert.Equal(MonitorIdentityBuilder.BuildStableId(null, null, null, null, null, "desk-left"), identity.StableId);
        Assert.Equal("desk-left", identity.ReassociationKey);
    }

    [Fact]
    public void Match_pairs_by_id_then_per_output_then_serial_and_never_reuses_a_profile()
    {
        MonitorSnapshot[] live =
        [
            Snapshots.Monitor("hw_known"),
            Snapshots.Monitor("hw_new_port", displayPath: "path-2", routeKey: "r", physicalIndex: 1),
            Snapshots.Monitor("hw_serial", serial: "SN-1"),
            Snapshots.Monitor("hw_dup_serial", productCode: "9999", serial: "SN-2"),
        ];
        // Each profile aims at one rule: a hardware id differing only in case; the path-2 output
        // with a device name that is not the live r\1; a serial differing only in case; and two
        // profiles sharing serial SN-2 and product 9999.
        var byHardwareId = Profile("mon_a");
        byHardwareId.HardwareStableId = "HW_KNOWN";
        var perOutput = Profile("mon_b", path: "path-2", device: @"r\1\extra");
        var bySerial = Profile("mon_c", serial: "sn-1");
        var duplicate1 = Profile("mon_d", serial: "SN-2");
        var duplicate2 = Profile("mon_e", serial: "SN-2");
        duplicate1.ProductCode = duplicate2.ProductCode = "9999";

        // Profiles go in scrambled order, but the result is indexed by live monitor. The two SN-2
        // profiles make that serial ambiguous, so the last monitor stays unmatched.
        var matched = MonitorReassociationMatcher.Match(live, [duplicate1, bySerial, perOutput, byHardwareId, duplicate2]);

        Assert.Equal([byHardwareId, perOutput, bySerial, null!], matched);
    }

    [Theory]
    [InlineData("Desk", "1920x1080", true)] // friendly name 2 + resolution 1 reaches 3
    [InlineData("Desk", "3840x2160", false)] // friendly name alone is 2
    public void A_lone_model_without_serial_is_matched_by_score(string friendlyName, string resolution, bool expected)
    {
        var live = Snapshots.Monitor("hw_x", displayPath: "elsewhere", friendlyName: "Desk",
            resolution: new ResolutionState(new ScreenResolution(1920, 1080), []));
        var profile = Profile("mon_saved", path: "path-old");
        profile.LastKnownFriendlyName = friendlyName;
        // The live path is elsewhere and there is no serial, so only the score decides. The live
        // resolution compares as the text 1920x1080.
        profile.LastKnownResolutionSignature = resolution;

        var matched = MonitorReassociationMatcher.Match([live], [profile]);

        Assert.Equal(expected ? profile : null, matched[0]);
    }

    [Fact]
    public void Scores_without_a_clear_margin_or_with_two_identical_monitors_match_nothing()
    {
        var inputs = new[] { new InputSource(0x11, "HDMI 1"), new InputSource(0x0F, "DP 1") };
        var live = Snapshots.Monitor("hw_x", friendlyName: "Desk", inputs: inputs, resolution: new ResolutionState(new ScreenResolution(1920, 1080), []));
        // Best shares friendly name, input signature and resolution; close shares only the first
        // two.
        var best = Profile("mon_best");
        (best.LastKnownFriendlyName, best.LastKnownInputSignature, best.LastKnownResolutionSignature) = ("Desk", "0F,11", "1920x1080");
        var close = Profile("mon_close");
        (close.LastKnownFriendlyName, close.LastKnownInputSignature) = ("Desk", "0f,11");

        // Friendly name counts 2 and resolution 1, so the input signature adds 2 here. Close's
        // lower-case "0f,11" still scores, and the live inputs 0x11 and 0x0F appear in order as
        // 0F,11.
        Assert.Equal(5, MonitorReassociationMatcher.ScoreCandidate(best, live));
        Assert.Equal(4, MonitorReassociationMatcher.ScoreCandidate(close, live));
        // Best leads by only one point, which is not enough for the matcher to choose either
        // profile.
        Assert.Null(MonitorReassociationMatcher.Match([live], [best, close])[0]);
        // Two live monitors differing only in stable id score the same against best, so neither is
        // paired with it.
        Assert.Equal([null!, null!], MonitorReassociationMatcher.Match([live, live with { Identity = live.Identity with { StableId = "hw_y" } }], [best]));
    }

    [Fact]
    public void The_live_route_owner_supersedes_stale_profiles_on_its_path_and_resolution_drops_them()
    {
        var owner = Profile("mon_owner", path: "path-1");
        // Owner carries an old supersession mark that the live proof should clear.
        owner.RouteClaimSupersededBy = "mon_old";
        // The padded upper-case path still counts as path-1 when routes are compared.
        var stale = Profile("mon_stale", path: " PATH-1 ");
        var elsewhere = Profile("mon_other", path: "path-2");
        MonitorProfile[] profiles = [owner, stale, elsewhere];

        // The map key differs in case from mon_owner, yet it still identifies that profile as the
        // proven owner of path-1.
        var changed = MonitorProfileRouteResolution.RecordProvenRouteOwnership(
            profiles, new Dictionary<string, string> { ["MON_OWNER"] = "path-1" });
        var resolved = MonitorProfileRouteResolution.Resolve(profiles);

        // Only profiles whose mark changed are returned: owner's mark is cleared and stale's is
        // set to the owner. The profile on path-2 is left alone.
        Assert.Equal([owner, stale], changed);
        Assert.Null(owner.RouteClaimSupersededBy);
        Assert.Equal("mon_owner", stale.RouteClaimSupersededBy);
        Assert.Equal([owner, elsewhere], resolved.Profiles);
        Assert.Equal([stale], resolved.Superseded);
    }

    [Fact]
    public void Shared_live_paths_mark_nothing_and_resolution_keeps_copies_without_a_single_survivor()
    {
        var a = Profile("mon_a", path: "path-1");
        var b = Profile("mon_b", path: "path-1");
        var c = Profile("mon_c", path: "path-1");
        b.RouteClaimSupersededBy = "mon_a";
        MonitorProfile[] profiles = [a, b, c];

        // Two live profiles report path-1 in different case, so no single owner is proven and no
        // mark is written.
        var changed = MonitorProfileRouteResolution.RecordProvenRouteOwnership(
            profiles, new Dictionary<string, string> { ["mon_a"] = "path-1", ["mon_c"] = "PATH-1" });
        var resolved = MonitorProfileRouteResolution.Resolve(profiles);

        Assert.Empty(changed);
        // b keeps its place even though its mark names mon_a, since a and c both still sit on
        // path-1 and no single survivor exists. With nothing dropped, Resolve returns the same
        // array instance.
        Assert.Same(profiles, resolved.Profiles);
        Assert.Empty(resolved.Superseded);
    }

    [Fact]
    public void A_profile_owning_another_live_route_is_not_superseded_on_its_stored_path()
    {
        var moved = Profile("mon_a", path: "path-1");
        moved.RouteClaimSupersededBy = "mon_old";
        var owner = Profile("mon_b", path: "path-1");
        MonitorProfile[] profiles = [moved, owner];

        // mon_a is proven live on path-2, so its stored path-1 no longer ties it to mon_b's route.
        // Its old mark is cleared and nothing new is set.
        var changed = MonitorProfileRouteResolution.RecordProvenRouteOwnership(
            profiles, new Dictionary<string, string> { ["mon_a"] = "path-2", ["mon_b"] = "path-1" });

        Assert.Equal([moved], changed);
        Assert.Null(moved.RouteClaimSupersededBy);
        Assert.Same(profiles, MonitorProfileRouteResolution.Resolve(profiles).Profiles);
    }

    [Fact]
    public void Stable_ids_follow_a_reliable_serial_and_otherwise_the_connection()
    {
        // Ids take the form mon_ plus 20 lower-case hex digits. With a usable serial, the
        // manufacturer (trimmed, any case), product and serial (any case) decide the id, so a
        // monitor keeps it across ports.
        var serialOnPort1 = MonitorIdentityBuilder.BuildStableId("acm", "1234", "SN-1", "path-1", "dev-1");
        var serialOnPort2 = MonitorIdentityBuilder.BuildStableId(" ACM ", "1234", "sn-1", "path-2", "dev-2");
        // Serial 00000000 gives the same id as a blank serial on path-1/dev-1, and another port
        // gives another id. Such serials therefore fall back to the connection, whose path and
        // device compare without regard to case.
        var noSerialPort1 = MonitorIdentityBuilder.BuildStableId("ACM", "1234", "00000000", "path-1", "dev-1");
        var noSerialPort2 = MonitorIdentityBuilder.BuildStableId("ACM", "1234", "0", "path-2", "dev-2");

        Assert.Matches("^mon_[0-9a-f]{20}$", serialOnPort1);
        Assert.Equal(serialOnPort1, serialOnPort2);
        Assert.NotEqual(noSerialPort1, noSerialPort2);
        Assert.Equal(noSerialPort1, MonitorIdentityBuilder.BuildStableId("acm", "1234", " ", "PATH-1", "DEV-1"));
    }

    [Theory]
    [InlineData(" Studio 27 ", "LG Panel", "ACM", "1234", "Studio 27")]
    [InlineData("Generic PnP Monitor", "Office Screen", "ACM", "1234", "Office Screen")]
    [InlineData(null, "Default Monitor", null, "27G2", "27G2")]
    [InlineData("", "", "", null, @"\\.\DISPLAY1")]
    public void The_friendly_name_prefers_specific_names_then_the_model_then_the_device(
        string? edid, string? description, string? manufacturer, string? product, string expected)
    {
        // Per row: a trimmed EDID name beats the description; a generic EDID name yields to the
        // description; a generic description with no EDID name falls back to the product code;
        // with nothing else, the device name is used.
        Assert.Equal(expected, MonitorFriendlyNameResolver.Choose(edid, description, manufacturer, product, @"\\.\DISPLAY1"));
    }
}
