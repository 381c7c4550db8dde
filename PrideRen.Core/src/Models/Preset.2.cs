/*
 * Presets bundle display assignments and per-application window placements under a name, order and
 * colour. Legacy-prefixed properties bind older JSON keys and are dropped from output while null,
 * so they can be read in but are not written once cleared. Clone produces an independent copy with
 * a new Id. RemapDisplayId rewrites every stored reference to one monitor id, in targets and
 * placements alike, when that id changes. WindowPlacement records which display and zone an
 * application belongs to, and WindowPlacementZones lists the three zone names.
 */
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed class Preset
{
    /// <summary>
    /// A fresh Guid is generated for each new instance; deserialization replaces it when the JSON
    /// carries an Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Nouveau preset";
    public int Order { get; set; }
    public List<PresetAssignment> Assignments { get; set; } = [];
    public List<WindowPlacement> WindowPlacements { get; set; } = [];

    [JsonPropertyName("InputsByMonitorId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, byte?>? LegacyInputsByMonitorId { get; set; }
    [JsonPropertyName("FeatureValuesByMonitorId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, Dictionary<byte, uint>>? LegacyFeatureValuesByMonitorId { get; set; }
    [JsonPropertyName("DisplayScalesByMonitorId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, uint>? LegacyDisplayScalesByMonitorId { get; set; }
    [JsonPropertyName("RefreshRatesByMonitorId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double>? LegacyRefreshRatesByMonitorId { get; set; }
    [JsonPropertyName("ResolutionsByMonitorId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ScreenResolution>? LegacyResolutionsByMonitorId { get; set; }
    [JsonPropertyName("PrimaryMonitorId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyPrimaryMonitorId { get; set; }
    [JsonPropertyName("Hotkey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyHotkey { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Has an explicit key name and no ignore condition, so it is always written, false included.
    /// </summary>
    [JsonPropertyName("IsHiddenOnHome")]
    public bool IsHiddenOnHome { get; set; }
    [JsonPropertyName("AutoApplyTopologySignature"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyAutoApplyTopologySignature { get; set; }

    /// <summary>
    /// The copy gets a new Id from the constructor and an Order one higher. Without a name argument
    /// it takes the old name plus " - copie", e.g. "Work" becomes "Work - copie". Assignments and
    /// placements are cloned element by element, while legacy properties are not carried over.
    /// </summary>
    public Preset Clone(string? name = null)
        => new()
        {
            Name = name ?? Name + " - copie",
            Order = Order + 1,
            Assignments = Assignments.Select(assignment => assignment.DeepClone()).ToList(),
            WindowPlacements = (WindowPlacements ?? []).Select(placement => placement.Clone()).ToList(),
            Color = Color,
            IsHiddenOnHome = IsHiddenOnHome
        };

    /// <summary>Updates preset display targets after the stable monitor identifier was intentionally migrated.</summary>
    public void RemapDisplayId(string oldId, string newId)
    {
        // Only DisplaysTarget ids and AllConnectedTarget exclusions are rewritten; any other
        // target type is left as is.
        foreach (var target in Assignments.Select(assignment => assignment.Target))
        {
            switch (target)
            {
                case DisplaysTarget displays:
                    // Matching ignores case ordinally, so oldId "ABC" also replaces "abc"; the
                    // array is rebuilt rather than edited in place.
                    displays.DisplayIds = displays.DisplayIds
                        .Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id)
                        .ToArray();
                    break;
                case AllConnectedTarget all:
                    all.Except = all.Except
                        .Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id)
                        .ToArray();
                    break;
            }
        }

        // A null placement list is treated as empty, as in Clone.
        foreach (var placement in WindowPlacements ?? [])
        {
            if (string.Equals(placement.DisplayStableId, oldId, StringComparison.OrdinalIgnoreCase))
                placement.DisplayStableId = newId;
        }
    }
}

/// <summary>Stable desktop position requested for one application.</summary>
public sealed class WindowPlacement
{
    [JsonPropertyName("executablePath")]
    public string ExecutablePath { get; set; } = string.Empty;

    /// <summary>
    /// Omitted from saved JSON when it holds the enum's default value.
    /// </summary>
    [JsonPropertyName("identityKind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WindowPlacementIdentityKind IdentityKind { get; set; }

    [JsonPropertyName("applicationUserModelId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ApplicationUserModelId { get; set; }

    [JsonPropertyName("versionedInstallRoot")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VersionedInstallRoot { get; set; }

    [JsonPropertyName("executableName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExecutableName { get; set; }

    [JsonPropertyName("applicationName")]
    public string ApplicationName { get; set; } = string.Empty;

    [JsonPropertyName("displayStableId")]
    public string DisplayStableId { get; set; } = string.Empty;

    [JsonPropertyName("zone")]
    public string Zone { get; set; } = WindowPlacementZones.FullWorkArea;

    [JsonPropertyName("launchIfMissing")]
    public bool LaunchIfMissing { get; set; }

    /// <summary>
    /// True when the kind differs from ExactPath or any of the three optional identity strings is
    /// non-blank; it is computed and never serialized.
    /// </summary>
    [JsonIgnore]
    public bool HasTypedIdentityFields
        => IdentityKind != WindowPlacementIdentityKind.ExactPath ||
           !string.IsNullOrWhiteSpace(ApplicationUserModelId) ||
           !string.IsNullOrWhiteSpace(VersionedInstallRoot) ||
           !string.IsNullOrWhiteSpace(ExecutableName);

    /// <summary>
    /// Every field is copied, and all are strings, bools or an enum, so the copy shares no mutable
    /// state with the source.
    /// </summary>
    public WindowPlacement Clone()
        => new()
        {
            ExecutablePath = ExecutablePath,
            IdentityKind = IdentityKind,
            ApplicationUserModelId = ApplicationUserModelId,
            VersionedInstallRoot = VersionedInstallRoot,
            ExecutableName = ExecutableName,
            ApplicationName = ApplicationName,
            DisplayStableId = DisplayStableId,
            Zone = Zone,
            LaunchIfMissing = LaunchIfMissing
        };
}

public static class WindowPlacementZones
{
    public const string FullWorkArea = "fullWorkArea";
    public const string LeftHalf = "leftHalf";
    public const string RightHalf = "rightHalf";

    /// <summary>
    /// Comparison is exact and case-sensitive; null or any other spelling returns false.
    /// </summary>
    public static bool IsKnown(string zone)
        => zone is FullWorkArea or LeftHalf or RightHalf;
}
