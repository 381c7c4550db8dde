/*
 * Edits the actions one preset applies to one monitor. It holds the chosen settings, a flat list
 * of settings that can still be added plus the same options grouped by name, and an expand state
 * that is reported to an optional callback keyed by monitor id. Counts and flags are read from the
 * collections but are not raised by them. Because of that, AddSetting, AddOption and ClearOptions
 * raise those values themselves, and direct collection edits leave bindings stale. ToggleEditor
 * keeps at most one setting in edit mode.
 */
using System.Collections.ObjectModel;
using Adapters;
using PrideRen.Core.Models;
using PrideRen.App.Mvvm;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed class PresetTargetEditorViewModel : Mvvm.ObservableObject
{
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
        // The field is assigned directly, so the starting state does not fire expansionChanged.
        this.isExpanded = isExpanded;
        this.expansionChanged = expansionChanged;
        // A missing prepare action becomes a no-op, so the command always has something to run.
        PrepareAddSettingsCommand = new Mvvm.RelayCommand(prepareAddSettings ?? (static () => { }));
        ToggleExpandedCommand = new Mvvm.RelayCommand(Toggle);
    }

    public string MonitorId { get; }
    public string MonitorName { get; }
    public bool IsConnected { get; }
    public bool IsDisconnected => !IsConnected;

    public string DisconnectedStatus =>
        Localizer.Translate(StringTable.DisconnectedDisplaySkipped);

    public ObservableCollection<PresetSettingEditorViewModel> Settings { get; } = [];
    public ObservableCollection<PresetAddSettingOptionViewModel> AddableSettings { get; } = [];
    public ObservableCollection<PresetAddSettingGroupViewModel> AddableSettingGroups { get; } = [];
    public bool HasSettings => Settings.Count > 0;
    public bool HasAddableSettings => AddableSettings.Count > 0;

    public bool HasPrimaryAssignment =>
        Settings.Any(static setting => setting.Kind == PresetSettingKind.PrimaryDisplay);

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // The callback fires only on a real change, with the monitor id and the new state.
            if (!Set(ref isExpanded, value, nameof(IsExpanded)))
            {
                return;
            }

            expansionChanged?.Invoke(MonitorId, value);
        }
    }

    /// <summary>
    /// Zero settings shows a fixed text. Otherwise the count fills the format, for example 3 gives
    /// the "3 actions"-style string from the table.
    /// </summary>
    public string CollapsedSummary => Settings.Count == 0
        ? Localizer.Translate(StringTable.NoMonitorActions)
        : Localizer.TranslateFormat(StringTable.MonitorActionCount, new object[] { Settings.Count });

    public Mvvm.RelayCommand PrepareAddSettingsCommand { get; }
    public Mvvm.RelayCommand ToggleExpandedCommand { get; }

    /// <summary>
    /// Raises every value derived from Settings, because adding to the collection does not raise
    /// them.
    /// </summary>
    public void AddSetting(PresetSettingEditorViewModel setting)
    {
        Settings.Add(setting);
        Raise(nameof(HasSettings));
        Raise(nameof(CollapsedSummary));
        Raise(nameof(HasPrimaryAssignment));
    }

    public void AddOption(PresetAddSettingOptionViewModel option)
    {
        AddableSettings.Add(option);
        // Groups match by exact name and are created in first-seen order. Two options with the
        // same group name share one group, and each option appears once in the flat list and once
        // in its group.
        PresetAddSettingGroupViewModel? group = AddableSettingGroups.FirstOrDefault(item =>
            item.Name == option.GroupName);
        if (group is null)
        {
            group = new PresetAddSettingGroupViewModel(option.GroupName);
            AddableSettingGroups.Add(group);
        }

        group.Options.Add(option);
        Raise(nameof(HasAddableSettings));
    }

    /// <summary>
    /// Clears the flat list and the groups together so they stay in step.
    /// </summary>
    public void ClearOptions()
    {
        AddableSettings.Clear();
        AddableSettingGroups.Clear();
        Raise(nameof(HasAddableSettings));
    }

    public void ToggleEditor(PresetSettingEditorViewModel selected)
    {
        // Captured before the loop because the loop also closes the selected editor. Clicking an
        // open editor closes it; clicking a closed one closes every other editor and opens it.
        bool shouldOpen = !selected.IsEditing;
        foreach (PresetSettingEditorViewModel setting in Settings)
        {
            setting.SetEditing(false);
        }

        if (shouldOpen)
        {
            selected.SetEditing(true);
        }
    }

    private void Toggle()
    {
        IsExpanded = !IsExpanded;
    }
}
