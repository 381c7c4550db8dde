/*
 * A read-only pairing of a target description with the setting texts listed under it.
 */
namespace PrideRen.App.ViewModels;

public sealed class PresetAdvancedTargetViewModel(string description, IReadOnlyList<string> settings)
{
    public string Description { get; } = description;
    public IReadOnlyList<string> Settings { get; } = settings;
}
