namespace PrideRen.Core.Models;

public sealed class MonitorProfile
{
    public string? StableId { get; set; }
    public string? HardwareStableId { get; set; }
    public string? CustomName { get; set; }
    public string? ReassociationKey { get; set; }
    public string? LastKnownDisplayPath { get; set; }
    public string? LastKnownDeviceName { get; set; }
    public string? Manufacturer { get; set; }
    public string? ProductCode { get; set; }
    public string? SerialNumber { get; set; }
    public string? LastKnownFriendlyName { get; set; }
    public string? LastKnownInputSignature { get; set; }
    public string? LastKnownResolutionSignature { get; set; }
    public int? DisplayOrder { get; set; }
    /// <summary>
    /// All list members are nullable, so null means the value was never set and differs from an
    /// empty list; callers must handle both.
    /// </summary>
    public List<byte>? EnabledFeatureCodes { get; set; }
    /// <summary>
    /// Null means no brightness has been recorded yet, so there is nothing to restore.
    /// </summary>
    public uint? LastKnownBrightness { get; set; }
    public bool ScheduleEnabled { get; set; }
    /// <summary>
    /// Per-monitor schedule times are nullable strings, unlike the global schedule, which always
    /// has defaults.
    /// </summary>
    public string? ScheduleStart { get; set; }
    public string? ScheduleEnd { get; set; }
    public uint ScheduledBrightness { get; set; }

    /// <summary>User-defined additions to this monitor's input-source dropdown. The
    /// <see cref="InputSource.Code"/> is the VCP 60h value the monitor accepts;
    /// the <see cref="InputSource.Name"/> is a user-supplied label. Persisted verbatim.</summary>
    public List<InputSource>? CustomInputs { get; set; }

    /// <summary>Catalog/custom input codes the user has deliberately removed from this
    /// monitor's input dropdown. Preserved across catalog growth so a fix that adds a
    /// group of related inputs doesn't undo a user's prior hide choice.</summary>
    public List<byte>? HiddenInputCodes { get; set; }

    /// <summary>User-defined display order of this monitor's input-source dropdown.
    /// Codes are looked up against the effective catalog (built-in + custom - hidden);
    /// duplicates are ignored, stale codes are skipped, and any input the order
    /// doesn't mention is appended after in catalog order. <c>null</c> means "no
    /// user order yet" - the dialog falls back to catalog order.</summary>
    public List<byte>? InputOrder { get; set; }

    /// <summary>Input codes the monitor has actually rejected while the user was
    /// actively changing the source. Each entry carries the originating adapter
    /// so a suggestion can name the software that was rejecting the code.</summary>
    public List<RejectedInputSuggestion>? RejectedInputSuggestions { get; set; }

    /// <summary>Older list of rejected input codes; new code should prefer
    /// <c>RejectedInputSuggestions</c> so the rejecting adapter is preserved.</summary>
    public List<byte>? RejectedInputCodes { get; set; }

    /// <summary>Whether this monitor participates in wake-based idle dimming. New monitors default
    /// off so automatic state changes never touch a display the user has not explicitly allowed.</summary>
    public bool IdleDimmingEnabled { get; set; }
    /// <summary>Input selections that may be changed while waking when this monitor is already idle-dimmed.
    /// Empty means every configured source remains eligible (default).</summary>
    public List<byte>? IdleDimmingInputCodes { get; set; }
}
