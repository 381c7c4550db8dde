/*
 * Describes a named, ordered, optionally coloured preset whose settings are held as a list of
 * assignments. Several nullable properties take their values from the JSON keys named in their
 * attributes, and they are left out when written while null. Clone makes an independent copy with
 * a new Id. RemapDisplayId rewrites one display identifier throughout the assignment targets, in
 * place.
 */
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed class Preset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Nouveau preset";

    public int Order { get; set; }

    public string? Color { get; set; }

    public List<PresetAssignment> Assignments { get; set; } = [];

    /// <summary>
    /// Each Legacy property maps the JSON key named in its attribute and is skipped on write while
    /// null, so a preset that never loaded these keys serializes without them.
    /// </summary>
    [JsonPropertyName("InputsByMonitorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, byte?>? LegacyInputsByMonitorId { get; set; }

    [JsonPropertyName("FeatureValuesByMonitorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, Dictionary<byte, uint>>? LegacyFeatureValuesByMonitorId { get; set; }

    [JsonPropertyName("DisplayScalesByMonitorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, uint>? LegacyDisplayScalesByMonitorId { get; set; }

    [JsonPropertyName("RefreshRatesByMonitorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double>? LegacyRefreshRatesByMonitorId { get; set; }

    [JsonPropertyName("ResolutionsByMonitorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ScreenResolution>? LegacyResolutionsByMonitorId { get; set; }

    [JsonPropertyName("PrimaryMonitorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyPrimaryMonitorId { get; set; }

    [JsonPropertyName("Hotkey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyHotkey { get; set; }

    [JsonPropertyName("AutoApplyTopologySignature")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyAutoApplyTopologySignature { get; set; }

    /// <summary>
    /// The copy gets a new Guid from the Id initializer, and its Legacy properties stay null. When
    /// no name is given, the suffix is appended to the source's Name.
    /// </summary>
    public Preset Clone(string? name = null) => new()
    {
        Name = name ?? Name + " - copie",
        Order = Order + 1,
        // Deep copy: una copia poco profonda non isolerebbe il preset clonato.
        Assignments = Assignments.Select(assignment => assignment.DeepClone()).ToList(),
        Color = Color
    };

    /// <summary>
    /// The match ignores case, and every matching entry is replaced. Targets of other kinds are
    /// left untouched, and the assignments themselves keep the same target objects.
    /// </summary>
    public void RemapDisplayId(string oldId, string newId)
    {
        foreach (var target in Assignments.Select(assignment => assignment.Target))
        {
            if (target is DisplaysTarget specific)
            {
                // Builds a new array with the same length and order. For example, ["A","b"] with
                // oldId "B" and newId "C" becomes ["A","C"].
                specific.DisplayIds = specific.DisplayIds.Select(id =>
                        string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id)
                    .ToArray();
                // Skips the AllConnectedTarget check for a target that has already been handled.
                continue;
            }

            if (target is AllConnectedTarget all)
            {
                // Remapping the exclusion list keeps a renamed display excluded from the
                // all-connected target.
                all.Except = all.Except.Select(id =>
                        string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id)
                    .ToArray();
            }
        }
    }
}
