/*
 * Builds a read-only copy of the automation and preset configuration for the application layer.
 * The constructor keeps only automations whose trigger is an ApplicationAutomationTrigger. It
 * rebuilds each kept automation and its trigger as new objects, and copies presets with
 * deep-cloned assignments. Both lists are visible only inside this assembly.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

/// <summary>Defensive configuration view consumed by the application layer.</summary>
public sealed class ApplicationLayerConfigurationSnapshot
{
    public ApplicationLayerConfigurationSnapshot(
        IEnumerable<Automation> automations,
        IEnumerable<Preset> presets)
    {
        // A null automations argument gives an empty list. The type pattern drops null entries and
        // other trigger kinds, so the cast below always succeeds.
        Automations = Array.AsReadOnly((automations ?? Array.Empty<Automation>())
            .Where(static automation => automation?.Trigger is ApplicationAutomationTrigger)
            .Select(static automation =>
            {
                var trigger = (ApplicationAutomationTrigger)automation.Trigger;
                return new Automation
                {
                    Id = automation.Id,
                    PresetId = automation.PresetId,
                    IsEnabled = automation.IsEnabled,
                    Trigger = new ApplicationAutomationTrigger
                    {
                        MatchMode = trigger.MatchMode,
                        ExecutableName = trigger.ExecutableName,
                        ExecutablePath = trigger.ExecutablePath,
                        DisplayName = trigger.DisplayName,
                        LastKnownPath = trigger.LastKnownPath
                    }
                };
            })
            .ToArray());
        // A null presets argument or null entries are skipped. A preset whose Assignments is null
        // gets an empty list.
        Presets = Array.AsReadOnly((presets ?? Array.Empty<Preset>())
            .Where(static preset => preset is not null)
            .Select(static preset => new Preset
            {
                Id = preset.Id,
                Name = preset.Name,
                Order = preset.Order,
                Color = preset.Color,
                Assignments = (preset.Assignments ?? new List<PresetAssignment>())
                    .Select(static assignment => assignment.DeepClone()).ToList()
            })
            .ToArray());
    }

    internal IReadOnlyList<Automation> Automations { get; }

    internal IReadOnlyList<Preset> Presets { get; }
}
