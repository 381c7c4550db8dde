/*
 * Wraps one saved WindowPlacement for editing. Its setters write straight into the model and then
 * call the changed callback; LaunchIfMissing also calls the optional summary callback. The display
 * and zone lists are rebuilt from the model's saved values by the constructor and by RefreshAll.
 * Rebuilding sets the backing fields directly, so the model is not reported as changed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// IsKnown is false only for the extra entry that shows a saved zone outside the three built-in
/// zones.
/// </summary>
public sealed record WindowPlacementZoneChoice(string Value, string Name, bool IsKnown = true);

public sealed class WindowPlacementEditorViewModel : ObservableObject
{
    /// <summary>
    /// Called again on every RefreshDisplays, so the list follows the displays as they are at that
    /// moment.
    /// </summary>
    private readonly Func<IReadOnlyList<WindowPlacementDisplayChoice>> _displayChoices;
    private readonly Action _changed;
    private readonly Action? _summaryChanged;
    private WindowPlacementDisplayChoice? _selectedDisplay;
    private WindowPlacementZoneChoice? _selectedZone;

    public WindowPlacementEditorViewModel(
        WindowPlacement model,
        Func<IReadOnlyList<WindowPlacementDisplayChoice>> displayChoices,
        Action<WindowPlacementEditorViewModel> remove,
        Action changed,
        Action? summaryChanged = null)
    {
        Model = model;
        _displayChoices = displayChoices;
        _changed = changed;
        _summaryChanged = summaryChanged;
        // Passes this editor to the owner's remove callback, which decides how to drop it.
        RemoveCommand = new RelayCommand(() => remove(this));

        RefreshDisplays();
        RefreshZoneChoices();
    }

    public WindowPlacement Model { get; }

    public string ApplicationName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Model.ApplicationName))
                return Model.ApplicationName;

            var fileName = Path.GetFileNameWithoutExtension(Model.ExecutablePath);
            if (!string.IsNullOrEmpty(fileName))
                return fileName;

            // Last fallback after name and file name: the normalized AUMID up to the first '!',
            // e.g. "Pkg.App!Main" gives "Pkg.App".
            return WindowPlacementIdentity.NormalizeAumid(Model.ApplicationUserModelId).Split('!')[0];
        }
    }

    public string ExecutablePath => Model.ExecutablePath;

    public ImageSource? ApplicationIcon => ApplicationIconCache.Instance().Resolve(ResolvedIconPath, Model.ApplicationUserModelId);

    public bool HasApplicationIcon => ApplicationIcon is not null;

    private string ResolvedIconPath
    {
        get
        {
            // Uses the executable currently resolved for the app's identity when both lookups
            // succeed. Otherwise it falls back to the saved path.
            if (WindowPlacementApplicationIdentity.TryFrom(Model, out var identity, out _) &&
                WindowPlacementIdentity.TryResolveCurrentExecutable(identity, out var resolved, out _))
            {
                return resolved;
            }

            return ExecutablePath;
        }
    }

    public string ApplicationInitials
    {
        get
        {
            var name = ApplicationName.Trim();
            // An empty or blank name becomes "?" so the slice below always has at least one
            // character.
            if (name.Length == 0) name = "?";

            // Multi-word names take the first letter of the first two parts, e.g. "my-app.exe"
            // gives "MA". A single word takes its first two letters, e.g. "notepad" gives "NO".
            var parts = name.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
                return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));

            return name[..Math.Min(2, name.Length)].ToUpperInvariant();
        }
    }

    public ObservableCollection<WindowPlacementDisplayChoice> Displays { get; } = new();
    public ObservableCollection<WindowPlacementZoneChoice> Zones { get; } = new();

    public RelayCommand RemoveCommand { get; }

    public bool LaunchIfMissing
    {
        get => Model.LaunchIfMissing;
        set
        {
            if (Model.LaunchIfMissing == value) return;
            Model.LaunchIfMissing = value;
            Raise(nameof(LaunchIfMissing));
            _changed();
            _summaryChanged?.Invoke();
        }
    }

    public WindowPlacementDisplayChoice? SelectedDisplay
    {
        get => _selectedDisplay;
        set
        {
            // A null value, such as a cleared selection in the view, is ignored, so the saved
            // display id is kept.
            if (value is null || !Set(ref _selectedDisplay, value)) return;
            Model.DisplayStableId = value.StableId;
            _changed();
        }
    }

    public WindowPlacementZoneChoice? SelectedZone
    {
        get => _selectedZone;
        set
        {
            if (value is null || !Set(ref _selectedZone, value)) return;
            Model.Zone = value.Value;
            _changed();
        }
    }

    internal bool TargetsMonitor(string monitorId) =>
        string.Equals(Model.DisplayStableId, monitorId, StringComparison.OrdinalIgnoreCase);

    internal void RefreshDisplays()
    {
        var savedDisplay = Model.DisplayStableId;
        Displays.Clear();
        foreach (var display in _displayChoices())
            Displays.Add(display);

        // If no current display matches the saved id, the selection stays null but
        // Model.DisplayStableId is left unchanged.
        _selectedDisplay = Displays.FirstOrDefault(d => string.Equals(d.StableId, savedDisplay, StringComparison.OrdinalIgnoreCase));
        Raise("HasMissingDisplay");
        Raise(nameof(SelectedDisplay));
    }

    internal void RefreshAll()
    {
        RefreshDisplays();
        RefreshZoneChoices();
        Raise(nameof(ApplicationIcon));
    }

    private void RefreshZoneChoices()
    {
        var savedZone = Model.Zone;
        Zones.Clear();
        Zones.Add(new WindowPlacementZoneChoice(
            WindowPlacementZones.LeftHalf, Localizer.Tr(LocKeys.ZoneLeftHalf)));
        Zones.Add(new WindowPlacementZoneChoice(
            WindowPlacementZones.RightHalf, Localizer.Tr(LocKeys.ZoneRightHalf)));
        Zones.Add(new WindowPlacementZoneChoice(
            WindowPlacementZones.FullWorkArea, Localizer.Tr(LocKeys.ZoneAllMonitors)));

        // A saved zone outside the known set gets its own entry. That way the First call below
        // always finds a match and the value is kept instead of being replaced.
        if (!WindowPlacementZones.IsKnown(savedZone))
            Zones.Add(new WindowPlacementZoneChoice(
                savedZone, Localizer.Tr(LocKeys.RuleUnknownZone, savedZone), IsKnown: false));

        // Ordinal, case-sensitive match against the saved zone. This would throw if no entry
        // matched, which the entry added above prevents.
        _selectedZone = Zones.First(z => string.Equals(z.Value, savedZone, StringComparison.Ordinal));
        Raise("ZoneSummary");
        Raise(nameof(SelectedZone));
    }
}
