/*
 * Builds the view models behind a preset's per-monitor editor. PresetTargetEditorViewModel owns a
 * monitor's saved setting editors and the catalogue of settings that can still be added. Callers
 * fill the catalogue through AddOption, which puts each option into a flat list and into a group
 * keyed by its group name, and empty it with ClearOptions. Expansion state is kept locally and
 * reported to an optional callback with the monitor id, and ToggleEditor leaves at most one
 * setting editor open.
 */
using System.Linq;
using App.Desktop;
using PrideRen.App.Mvvm;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed class PresetAddSettingOptionViewModel
{
    /// <summary>
    /// Wraps the supplied add action in AddCommand; vcpCode defaults to null, which makes all three
    /// colour channel flags false.
    /// </summary>
    public PresetAddSettingOptionViewModel(
        string name,
        string groupName,
        PresetSettingKind kind,
        Action add,
        byte? vcpCode = null)
    {
        Name = name;
        GroupName = groupName;
        Kind = kind;
        VcpCode = vcpCode;
        AddCommand = new RelayCommand(add);
    }

    public string Name { get; }
    public string GroupName { get; }
    public PresetSettingKind Kind { get; }
    public byte? VcpCode { get; }
    public bool IsVolume => VcpCodeLookup.IsVolumeCode(VcpCode);
    /// <summary>
    /// The channel flags are computed from VcpCode on each read, and their code sets do not
    /// overlap, so an option matches at most one colour.
    /// </summary>
    public bool IsRedChannel => ChannelCodes.IsRedChannel(VcpCode);
    public bool IsGreenChannel => ChannelCodes.IsGreenChannel(VcpCode);
    public bool IsBlueChannel => ChannelCodes.IsBlueChannel(VcpCode);
    public RelayCommand AddCommand { get; }
}

public sealed class PresetAddSettingGroupViewModel
{
    public PresetAddSettingGroupViewModel(string name)
    {
        Name = name;
    }

    public string Name { get; }
    /// <summary>
    /// Filled by PresetTargetEditorViewModel.AddOption; the group itself never checks that its
    /// options carry its name.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PresetAddSettingOptionViewModel> Options { get; } =
    [];
}

public sealed class PresetTargetEditorViewModel : ObservableObject
{
    private readonly System.Collections.ObjectModel.ObservableCollection<PresetSettingEditorViewModel> settings = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<PresetAddSettingOptionViewModel>
        addableSettings = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<PresetAddSettingGroupViewModel>
        addableSettingGroups = [];
    /// <summary>
    /// Optional listener given the monitor id and the new state whenever IsExpanded actually
    /// changes.
    /// </summary>
    private readonly Action<string, bool>? expansionChanged;
    private bool isExpanded;

    public PresetTargetEditorViewModel(
        string monitorId,
        string monitorName,
        bool isConnected,
        Action? prepareAddSettings = null,
        bool isExpanded = false,
        Action<string, bool>? expansionChanged = null)
    {
        MonitorId = monitorId;
        MonitorName = monitorName;
        IsConnected = isConnected;
        this.isExpanded = isExpanded;
        this.expansionChanged = expansionChanged;
        // A missing prepare action becomes a no-op, so the command can always be bound and
        // executed.
        PrepareAddSettingsCommand = new RelayCommand(prepareAddSettings ?? (() => { }));
        ToggleExpandedCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public string MonitorId { get; }
    public string MonitorName { get; }
    public bool IsConnected { get; }
    public bool IsDisconnected => !IsConnected;
    public string DisconnectedStatus => Localizer.Format(UiStrings.StatusMonitorDisconnected);
    public System.Collections.ObjectModel.ObservableCollection<PresetSettingEditorViewModel> Settings => settings;

    public System.Collections.ObjectModel.ObservableCollection<PresetAddSettingOptionViewModel> AddableSettings =>
        addableSettings;

    public System.Collections.ObjectModel.ObservableCollection<PresetAddSettingGroupViewModel> AddableSettingGroups =>
        addableSettingGroups;

    public bool HasPrimaryAssignment => Settings.Any(setting => setting.Kind == PresetSettingKind.PrimaryDisplay);

    public bool HasOverviewSettings => Settings.Count > 0;

    /// <summary>
    /// Builds a fresh array on each read, leaving out primary-display assignments; it is not an
    /// observable collection.
    /// </summary>
    public IReadOnlyList<PresetSettingEditorViewModel> OverviewSettings =>
        Settings.Where(setting => setting.Kind != PresetSettingKind.PrimaryDisplay).ToArray();

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // The callback runs only when Set reports a change, after the field has been updated.
            if (!Set(ref isExpanded, value))
            {
                return;
            }

            expansionChanged?.Invoke(MonitorId, value);
        }
    }

    /// <summary>
    /// With three settings the summary formats the saved-settings string with 3; with none it uses
    /// the no-settings string.
    /// </summary>
    public string CollapsedSummary => Settings.Count == 0
        ? Localizer.Format(UiStrings.PresetTargetNoSettings)
        : Localizer.Format(UiStrings.PresetTargetSavedSettings, Settings.Count);

    public RelayCommand PrepareAddSettingsCommand { get; }
    public RelayCommand ToggleExpandedCommand { get; }

    public void AddSetting(PresetSettingEditorViewModel setting)
    {
        settings.Add(setting);
        // HasOverviewSettings is derived from the count and has no notification of its own, so it
        // is raised here after the add.
        Raise(UiStrings.PropertySettings);
        Raise(UiStrings.PropertyHasOverviewSettings);
        Raise(nameof(CollapsedSummary));
        Raise(nameof(HasPrimaryAssignment));
        Raise(nameof(OverviewSettings));
    }

    public void AddOption(PresetAddSettingOptionViewModel option)
    {
        addableSettings.Add(option);
        // Groups match by exact, case-sensitive name and keep first-seen order; adding options in
        // groups A, B, A yields groups A then B, with A holding two options.
        var group = addableSettingGroups.FirstOrDefault(group => group.Name == option.GroupName);
        if (group is null)
        {
            group = new PresetAddSettingGroupViewModel(option.GroupName);
            addableSettingGroups.Add(group);
        }

        group.Options.Add(option);
    }

    public void ClearOptions()
    {
        // Clearing the group list drops the groups along with their options; saved settings are
        // untouched.
        addableSettings.Clear();
        addableSettingGroups.Clear();
    }

    public void ToggleEditor(PresetSettingEditorViewModel selected)
    {
        // Read before the loop, which also clears selected; clicking an open editor therefore
        // closes it, and clicking a closed one closes all others and opens it.
        var shouldEdit = !selected.IsEditing;
        foreach (var setting in settings)
        {
            setting.SetEditing(false);
        }

        if (shouldEdit)
        {
            selected.SetEditing(true);
        }
    }
}
