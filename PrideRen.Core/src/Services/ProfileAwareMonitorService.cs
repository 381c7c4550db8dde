using System.Collections.Concurrent;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Decorates a monitor discovery/control stack with profile-based re-association.
///
/// Why this exists: hardware-derived stable IDs can't survive physical input changes
/// (e.g. moving a cable on a multi-port monitor), because that changes the EDID. But
/// the user's intent — "this monitor is called a ROG PG32UCDM1" — should outlive
/// the cable move. This decorator uses the profile's <see cref="MonitorProfile.ReassociationKey"/>
/// to recognise each monitor again. After a hardware change:
///
///   1. Inner discovery returns a snapshot with a NEW hardware stable id.
///   2. The decorator matches it against the known profiles and overwrites the snapshot's
///      stable id with the one derived from the profile. Descriptors persisted under the
///      profile's stable id keep working transparently.
///   3. The bridge from the stable id callers see to the hardware stable id of this
///      session (required for VCP set/get lookups) is built on every detect, so
///      control operations on the current session's snapshots route correctly.
///
/// <para>
/// All public interfaces (<see cref="IMonitorDiscoveryService"/>,
/// <see cref="IMonitorControlService"/>) live here so that callers
/// see the re-associated view automatically without extra plumbing.
/// </para>
/// </summary>
public sealed class ProfileAwareMonitorService : IMonitorDiscoveryService, IMonitorControlService
{
    /// <summary>
    /// These fields are assigned only in the constructor.
    /// </summary>
    private IMonitorDiscoveryService _innerDiscovery;
    private IMonitorControlService _innerControl;
    private AppSettings _settings;

    /// <summary>
    /// Last-known mapping: reported stable id (the one callers use for profile lookups
    /// and persisted VCP commands) → this session's hardware stable id.
    /// Built up on every Detect call; concurrent-safe so parallel callers
    /// can share one decorator instance if desired.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _reportedToProfileStableId
        = new(StringComparer.OrdinalIgnoreCase);

    public ProfileAwareMonitorService(
        IMonitorDiscoveryService innerDiscovery,
        IMonitorControlService innerControl,
        AppSettings settings)
    {
        _innerDiscovery = innerDiscovery;
        _innerControl = innerControl;
        _settings = settings;
    }

    public async Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(
        CancellationToken cancellationToken = default)
    {
        // Default to Fast mode.
        return await DetectAsync(MonitorDetectionMode.Fast, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every detect refreshes the profile fields and the id map for every matched monitor, whatever
    /// mode is used.
    /// </summary>
    public async Task<IReadOnlyList<MonitorSnapshot>> DetectAsync(
        MonitorDetectionMode mode,
        CancellationToken cancellationToken = default)
    {
        var raw = await _innerDiscovery.DetectAsync(mode, cancellationToken).ConfigureAwait(false);

        // Match current hardware against known profiles.
        var matched = MonitorReassociationMatcher.Match(raw, _settings.Monitors);

        // The output keeps the count and order of the inner discovery result.
        var results = new List<MonitorSnapshot>(raw.Count);
        for (var i = 0; i < raw.Count; i++)
        {
            var snapshot = raw[i];
            var profile = matched[i];

            if (profile is not null)
            {
                // This runs before ApplyProfile and reads the raw snapshot, so the profile stores
                // the hardware stable id and not the rewritten one. The profile object from
                // settings is changed in place.
                RecordProfileSnapshot(profile, snapshot);
            }

            var effective = ApplyProfile(snapshot, profile);

            // The map key is the id callers see and the value is this session's hardware id.
            // Unmatched snapshots map to themselves, so their ids still resolve. Entries are added
            // or overwritten, never removed, so an id from an earlier detect keeps its last
            // hardware target.
            _reportedToProfileStableId[effective.Identity.StableId] = snapshot.Identity.StableId;
            results.Add(effective);
        }

        return results;
    }

    private static void RecordProfileSnapshot(MonitorProfile profile, MonitorSnapshot snapshot)
    {
        var identity = snapshot.Identity;
        // Each field is copied only when the new value is present, so a detect that returns blanks
        // never erases what the profile learned earlier.
        if (!string.IsNullOrWhiteSpace(identity.Manufacturer))
        {
            profile.Manufacturer = identity.Manufacturer;
        }

        if (!string.IsNullOrWhiteSpace(identity.ProductCode))
        {
            profile.ProductCode = identity.ProductCode;
        }

        // A serial is stored only when HasReliableSerial accepts it, so an unusable serial cannot
        // overwrite a good one.
        if (MonitorIdentityBuilder.HasReliableSerial(identity.SerialNumber))
        {
            profile.SerialNumber = identity.SerialNumber;
        }

        if (!string.IsNullOrWhiteSpace(identity.DisplayPath))
        {
            profile.LastKnownDisplayPath = identity.DisplayPath;
        }

        if (!string.IsNullOrWhiteSpace(identity.DeviceName))
        {
            profile.LastKnownDeviceName = identity.DeviceName;
        }

        if (!string.IsNullOrWhiteSpace(identity.FriendlyName))
        {
            profile.LastKnownFriendlyName = identity.FriendlyName;
        }

        var inputSignature = MonitorReassociationMatcher.BuildInputSignature(
            snapshot.Capabilities.InputSources);
        if (inputSignature is not null)
        {
            profile.LastKnownInputSignature = inputSignature;
        }

        var resolutionSignature = MonitorReassociationMatcher.BuildResolutionSignature(
            snapshot.Resolution);
        if (resolutionSignature is not null)
        {
            profile.LastKnownResolutionSignature = resolutionSignature;
        }

        // Unlike the fields above, this is always overwritten with the current session's hardware
        // id.
        profile.HardwareStableId = identity.StableId;
    }

    /// <summary>
    /// Overwrites the snapshot's stable id with the profile's, keeping the rest of
    /// the hardware facts (display path, friendly name, capabilities) intact. This is
    /// the key trick that makes descriptor/profile lookups survive a cable move: every
    /// downstream snapshot the user's flow touches now advertises the stable id they
    /// trained against.
    /// </summary>
    private static MonitorSnapshot ApplyProfile(MonitorSnapshot snapshot, MonitorProfile? profile)
    {
        if (profile is null)
        {
            return snapshot;
        }

        var identity = snapshot.Identity;
        if (!string.IsNullOrWhiteSpace(profile.ReassociationKey))
        {
            // With a reassociation key the stable id is rebuilt from the live hardware fields plus
            // the key. The result therefore depends on this session's identity as well as the key,
            // not on the key alone.
            var stableId = MonitorIdentityBuilder.BuildStableId(
                identity.Manufacturer,
                identity.ProductCode,
                identity.SerialNumber,
                identity.DisplayPath,
                identity.DeviceName,
                profile.ReassociationKey);

            return snapshot with
            {
                Identity = identity with
                {
                    StableId = stableId,
                    ReassociationKey = profile.ReassociationKey
                }
            };
        }

        // Without a key the profile's stored stable id wins. The snapshot is copied only when it
        // differs, ignoring case to match the lookup map.
        if (string.Equals(identity.StableId, profile.StableId, StringComparison.OrdinalIgnoreCase))
        {
            return snapshot;
        }

        return snapshot with
        {
            Identity = identity with
            {
                StableId = profile.StableId
            }
        };
    }

    /// <summary>
    /// Translates the caller-supplied stable id (the profile id) back into the
    /// hardware id we observed in the most recent Detect run. VCP control is
    /// inherently hardware-bound, so the actual calls must use the live
    /// stable id even though callers think they're using the profile id.
    /// </summary>
    private async Task<string> ResolveStableIdForControlAsync(
        string requestId,
        CancellationToken cancellationToken)
    {
        // A hit skips detection entirely, so a stale mapping is used until some detect overwrites
        // it.
        if (_reportedToProfileStableId.TryGetValue(requestId, out var reportedId))
        {
            return reportedId;
        }

        // A cache miss costs one full detect in Fast mode. If the id is still unknown afterwards,
        // the caller's id is passed through unchanged and the inner service decides what happens.
        await DetectAsync(cancellationToken).ConfigureAwait(false);

        return _reportedToProfileStableId.TryGetValue(requestId, out reportedId)
            ? reportedId
            : requestId;
    }

    /// <summary>
    /// After a control call against the real hardware id, hand the canonical
    /// stable id back to the caller so any logging or feedback surfaces use a
    /// stable identifier the user understands, not
    /// the transient hardware id of this session.
    /// </summary>
    private static MonitorOperationResult WithCanonicalId(MonitorOperationResult result, string canonicalId)
        => result with { MonitorId = canonicalId };

    // --------------------------------------------------------------------
    // IMonitorControlService — translate id, delegate, re-write result id.
    // --------------------------------------------------------------------

    public async Task<MonitorOperationResult> SetBrightnessAsync(
        string monitorId,
        uint value,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var result = await _innerControl.SetBrightnessAsync(liveId, value, cancellationToken).ConfigureAwait(false);
        // The result reports the id the caller passed in, not the hardware id actually used, so
        // callers can correlate results with their own ids.
        return WithCanonicalId(result, monitorId);
    }

    public async Task<MonitorOperationResult> SetInputAsync(
        string monitorId,
        byte value,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var result = await _innerControl.SetInputAsync(liveId, value, cancellationToken).ConfigureAwait(false);
        return WithCanonicalId(result, monitorId);
    }

    public async Task<MonitorOperationResult> SetPowerAsync(
        string monitorId,
        bool powerOn,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var result = await _innerControl.SetPowerAsync(liveId, powerOn, cancellationToken).ConfigureAwait(false);
        return WithCanonicalId(result, monitorId);
    }

    public async Task<MonitorOperationResult> SetFeatureAsync(
        string monitorId,
        byte code,
        uint percentage,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var result = await _innerControl.SetFeatureAsync(liveId, code, percentage, cancellationToken).ConfigureAwait(false);
        return WithCanonicalId(result, monitorId);
    }

    public async Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(
        string monitorId,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var (result, brightness) = await _innerControl.GetBrightnessAsync(liveId, cancellationToken).ConfigureAwait(false);
        // Only the result id is rewritten. The value read from the hardware is returned as is.
        return (WithCanonicalId(result, monitorId), brightness);
    }

    public async Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(
        string monitorId,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var (result, input) = await _innerControl.GetInputAsync(liveId, cancellationToken).ConfigureAwait(false);
        return (WithCanonicalId(result, monitorId), input);
    }

    public async Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(
        string monitorId,
        byte code,
        CancellationToken cancellationToken = default)
    {
        var liveId = await ResolveStableIdForControlAsync(monitorId, cancellationToken).ConfigureAwait(false);
        var (result, value) = await _innerControl
            .GetFeatureAsync(liveId, code, cancellationToken)
            .ConfigureAwait(false);
        return (WithCanonicalId(result, monitorId), value);
    }
}
