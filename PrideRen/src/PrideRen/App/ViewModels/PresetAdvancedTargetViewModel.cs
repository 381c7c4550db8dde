/*
 * Holds a description and a list of setting strings for a target, stored exactly as passed,
 * without checks.
 */
namespace PrideRen.App.ViewModels;

public sealed class PresetAdvancedTargetViewModel
{
    public PresetAdvancedTargetViewModel(string description, IReadOnlyList<string> settings)
    {
        Description = description;
        Settings = settings;
    }

    public string Description { get; }
    public IReadOnlyList<string> Settings { get; }
}
