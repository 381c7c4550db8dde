/*
 * Mutable per-monitor settings: an identity string, optional hardware and last-seen descriptive
 * values, a brightness schedule, and byte-code lists that customize features and inputs.
 * Collection properties start empty, so a freshly constructed profile never holds null lists.
 */
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed class MonitorProfile
{
    /// <summary>
    /// Initialized with a null-forgiving default, so it stays null until assigned; callers must set
    /// it before relying on it.
    /// </summary>
    public string StableId { get; set; } = default!;
    /// <summary>Optional hardware identity from EDID. Never used as an automatic replacement for StableId.</summary>
    public string? HardwareStableId { get; set; }
    public string? CustomName { get; set; }
    public string? ReassociationKey { get; set; }
    public string? LastKnownDisplayPath { get; set; }
    public string? RouteClaimSupersededBy { get; set; }
    public string? LastKnownDeviceName { get; set; }
    public string? Manufacturer { get; set; }
    public string? ProductCode { get; set; }
    public string? SerialNumber { get; set; }
    public string? LastKnownFriendlyName { get; set; }
    public string? LastKnownInputSignature { get; set; }
    public string? LastKnownResolutionSignature { get; set; }
    public int? DisplayOrder { get; set; }
    public List<byte> EnabledFeatureCodes { get; set; } = [];
    public uint? LastKnownBrightness { get; set; }
    public bool ScheduleEnabled { get; set; } = false;
    public bool SchedulePaused { get; set; } = false;
    public bool ScheduleUseSolar { get; set; } = false;
    public int ScheduleStartOffsetMinutes { get; set; } = 0;
    public int ScheduleEndOffsetMinutes { get; set; } = 0;
    /// <summary>
    /// Times are kept as text and not parsed here; the default window spans midnight, ending
    /// earlier in the clock day than it starts.
    /// </summary>
    public string ScheduleStart { get; set; } = "21:30";
    public string ScheduleEnd { get; set; } = "07:30";
    public uint ScheduledBrightness { get; set; } = 45;
    public List<InputSource> CustomInputs { get; set; } = [];
    public List<byte> HiddenInputCodes { get; set; } = [];
    public List<byte> InputOrder { get; set; } = [];
    public List<RejectedInputSuggestion> RejectedInputSuggestions { get; set; } = [];
    public List<byte> RejectedInputCodes { get; set; } = [];
    public bool IdleDimmingEnabled { get; set; } = false;
    public bool AllowSoftwareGamma { get; set; } = false;
    public List<byte> IdleDimmingInputCodes { get; set; } = [];
    public byte? KvmReturnInputCode { get; set; }
    public string? KvmReturnInputName { get; set; }
}

/// <summary>
/// Pairs a rejected input byte code with the name that had been suggested for it.
/// </summary>
public sealed record RejectedInputSuggestion(byte Code, string SuggestedName);
