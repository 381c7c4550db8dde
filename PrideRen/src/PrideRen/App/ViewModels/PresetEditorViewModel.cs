/*
 * Edits one Preset against the currently connected monitors, keeping one PresetAssignmentViewModel
 * row per monitor together with the primary-display choices, targets and window placements. The
 * constructor seeds each row from the last matching assignments already in the model, picks the
 * initial primary display, creates the commands, and then builds window placements before targets.
 * ApplyMonitors reconciles the rows when the monitor list changes. It reuses an existing row by
 * monitor id, or one parked in targetlessAssignments, and creates a row only when neither exists.
 * RemoveAssignment strips one monitor id from placements and from every per-monitor set, then runs
 * ApplyMonitors again over the same monitor list. Most bookkeeping collections are keyed by
 * monitor id and compare ignoring case.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// The Name setter only updates this field; Model.Name is read once, in the constructor.
    /// </summary>
    private string presetName;
    private PrimaryDisplayChoice? selectedPrimaryChoice;
    /// <summary>
    /// This can keep the id of a monitor that is not connected, while selectedPrimaryChoice falls
    /// back to the no-primary entry. ApplyMonitors relies on that to restore the selection later.
    /// </summary>
    private string? primaryDisplayId;
    /// <summary>
    /// Set to true by the SelectedPrimary setter, even when the no-primary choice is picked. Reset
    /// to false only when RemoveAssignment drops the primary monitor.
    /// </summary>
    private bool hasPrimaryDisplay;
    /// <summary>
    /// The SelectedPrimary setter clears this unless a live-state capture is in progress.
    /// </summary>
    private bool needsModelSync;
    private bool isCapturingLiveState;
    private readonly Func<Guid, string> hotkeyGestureGetter;
    private readonly Action<Guid, string> hotkeyGestureSetter;
    private readonly Action<string>? manualAssignmentObserver;
    private readonly Action? modelChanged;
    private readonly Func<string, uint?>? brightnessReader;
    /// <summary>
    /// True only while ApplyMonitors runs; its finally block resets it even if reconciliation
    /// throws.
    /// </summary>
    private bool isApplyingMonitors;
    private bool isWindowManagementExpanded;
    private int changeCount;
    private readonly Preset preset;
    private readonly HotkeyEditorViewModel hotkeyEditor;
    private readonly RelayCommand captureAllCommand;
    private readonly RelayCommand updateExistingAssignmentsCommand;
    private readonly RelayCommand captureDefaultCommand;
    private readonly RelayCommand refreshEmptyStateAddOptionsCommand;
    private readonly IApplicationProcessProvider? applicationProcessProvider;
    private readonly RelayCommand toggleHomeVisibilityCommand;

    /// <summary>
    /// These three arrays are replaced wholesale by the constructor and by ApplyMonitors, never
    /// edited in place.
    /// </summary>
    private string[] ignoredStableIds = Array.Empty<string>();
    private MonitorEditorViewModel[] monitorEditors = Array.Empty<MonitorEditorViewModel>();
    private MonitorProfile[] monitorProfiles = Array.Empty<MonitorProfile>();
    /// <summary>
    /// The id-keyed sets ignore case, so ids that differ only in case share one entry.
    /// RemoveAssignment clears each of them for the removed id.
    /// </summary>
    private readonly HashSet<string> inputSourceTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> knownProfileKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ApplyMonitors takes a row out of here when its monitor reappears. RemoveAssignment
    /// unsubscribes the row before dropping it.
    /// </summary>
    private readonly Dictionary<string, PresetAssignmentViewModel> targetlessAssignments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AssignmentSettingKey> savedSettingsByMonitor = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<PresetAssignmentViewModel> pendingAssignments = new();
    /// <summary>
    /// The handlers are stored per row, and per feature in featurePropertyHandlers, so the exact
    /// delegate instances stay reachable after subscription.
    /// </summary>
    private readonly Dictionary<PresetAssignmentViewModel, PropertyChangedEventHandler> assignmentPropertyHandlers = new();
    private readonly Dictionary<PresetAssignmentViewModel, NotifyCollectionChangedEventHandler> assignmentCollectionHandlers = new();
    private readonly Dictionary<PresetAssignmentViewModel, Dictionary<PresetFeatureViewModel, PropertyChangedEventHandler>> featurePropertyHandlers = new();
    private readonly HashSet<string> baselinedAssignmentMonitorIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> changedDisplayIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<PresetAssignmentViewModel> assignments = new();
    private readonly ObservableCollection<PresetTargetEditorViewModel> targets = new();
    private readonly ObservableCollection<PresetAdvancedTargetViewModel> advancedTargets = new();
    private readonly ObservableCollection<WindowPlacementEditorViewModel> windowPlacements = new();
    private readonly ObservableCollection<PresetAddSettingOptionViewModel> emptyStateAddOptions = new();
    private readonly ObservableCollection<PrimaryDisplayChoice> primaryChoices = new();

    public Preset Model => preset;

    public string Name
    {
        get => presetName;
        set => Set(ref presetName, value, Resources.UiStrings.Ff());
    }

    public HotkeyEditorViewModel Hotkey => hotkeyEditor;

    public ObservableCollection<PresetAssignmentViewModel> Assignments => assignments;

    public ObservableCollection<PresetTargetEditorViewModel> Targets => targets;

    public ObservableCollection<PresetAdvancedTargetViewModel> AdvancedTargets => advancedTargets;

    public ObservableCollection<WindowPlacementEditorViewModel> WindowPlacements => windowPlacements;

    public ObservableCollection<PresetAddSettingOptionViewModel> EmptyStateAddOptions => emptyStateAddOptions;

    /// <summary>
    /// This counts the model's assignments, not the Assignments rows, which exist for every monitor
    /// even when the model is empty.
    /// </summary>
    public bool HasAssignments => Model.Assignments.Count > 0;

    public bool HasNoAssignments => !HasAssignments;

    public bool HasAdvancedTargets => AdvancedTargets.Count > 0;

    public bool HasEmptyStateAddOptions => EmptyStateAddOptions.Count > 0;

    public bool HasConnectedTargets => Targets.Any(target => target.IsConnected);

    public int EditRevision => changeCount;

    public string CaptureDefaultHint =>
        AppLocalization.Localizer.Translate(HasAssignments ? Resources.UiStrings.FZ() : Resources.UiStrings.fB());

    public ObservableCollection<PrimaryDisplayChoice> PrimaryChoices => primaryChoices;

    public PrimaryDisplayChoice? SelectedPrimary
    {
        get => selectedPrimaryChoice;
        set
        {
            // When Set reports no change, the method returns early and leaves the flags and
            // primary id as they are.
            if (!Set(ref selectedPrimaryChoice, value, Resources.UiStrings.aUC()))
            {
                return;
            }

            // Picking the no-primary choice stores a null id but still marks hasPrimaryDisplay as
            // true.
            primaryDisplayId = value?.MonitorId;
            hasPrimaryDisplay = true;
            if (!isCapturingLiveState)
            {
                needsModelSync = false;
            }

            // Run only after the id is stored, so UpdatePrimaryFlags sees the new selection.
            UpdatePrimaryFlags();
        }
    }

    public RelayCommand CaptureAllCommand => captureAllCommand;

    public RelayCommand UpdateExistingAssignmentsCommand => updateExistingAssignmentsCommand;

    public RelayCommand CaptureDefaultCommand => captureDefaultCommand;

    public RelayCommand RefreshEmptyStateAddOptionsCommand => refreshEmptyStateAddOptionsCommand;

    public IApplicationProcessProvider? WindowApplicationProcessProvider => applicationProcessProvider;

    public bool HasWindowPlacements => WindowPlacements.Count > 0;

    public bool HasNoWindowPlacements => !HasWindowPlacements;

    public string WindowPlacementsBadge =>
        AppLocalization.Localizer.Format(Resources.UiStrings.FR(), new object[] { WindowPlacements.Count });

    public bool HasOverviewTargets => Targets.Any(target => target.HasOverviewSettings);

    public IReadOnlyList<PresetTargetEditorViewModel> OverviewTargets => Targets.Where(target => target.HasOverviewSettings).ToArray();

    public bool IsWindowManagementExpanded
    {
        get => isWindowManagementExpanded;
        set => Set(ref isWindowManagementExpanded, value, Resources.UiStrings.aUc());
    }

    public string WindowManagementSummary =>
        AppLocalization.Localizer.Format(Resources.UiStrings.fs(), new object[]
        {
            WindowPlacements.Count,
            WindowPlacements.Count(window => window.LaunchIfMissing)
        });

    public string Color
    {
        // Unlike Name, Color reads and writes the model directly and keeps no field of its own.
        get => Model.Color;
        set
        {
            if (Model.Color == value)
            {
                return;
            }

            Model.Color = value;
            Raise(Resources.UiStrings.Fh());
        }
    }

    public bool IsHiddenOnHome
    {
        get => Model.IsHiddenOnHome;
        set
        {
            if (Model.IsHiddenOnHome == value)
            {
                return;
            }

            // HomeVisibilityActionLabel is derived from this flag, so it changes whenever the flag
            // does.
            Model.IsHiddenOnHome = value;
            Raise(Resources.UiStrings.aUD());
            Raise(Resources.UiStrings.aUd());
        }
    }

    public string HomeVisibilityActionLabel =>
        AppLocalization.Localizer.Translate(IsHiddenOnHome ? Resources.UiStrings.FK() : Resources.UiStrings.FJ());

    public RelayCommand ToggleHomeVisibilityCommand => toggleHomeVisibilityCommand;

    public PresetEditorViewModel(
        Preset model,
        IEnumerable<MonitorEditorViewModel> monitors,
        IEnumerable<MonitorProfile>? knownProfiles = null,
        Func<Guid, string>? getHotkeyGesture = null,
        Action<Guid, string>? setHotkeyGesture = null,
        Action<string>? manualAssignmentEditObserved = null,
        IApplicationProcessProvider? applicationProcessProvider = null,
        Action? presetEditObserved = null,
        Func<string, uint?>? chillBaselineBrightness = null)
    {
        preset = model;
        presetName = model.Name;
        manualAssignmentObserver = manualAssignmentEditObserved;
        modelChanged = presetEditObserved;
        brightnessReader = chillBaselineBrightness;
        this.applicationProcessProvider = applicationProcessProvider;
        // The defaults let the editor run without hotkey storage: the getter returns an empty
        // string and the setter ignores its arguments.
        hotkeyGestureGetter = getHotkeyGesture ?? (_ => global::System.String.Empty);
        hotkeyGestureSetter = setHotkeyGesture ?? ((_, _) => { });
        hotkeyEditor = new HotkeyEditorViewModel(
            Resources.UiStrings.gb(),
            LoadName,
            SaveName,
            HotkeyActionKind.Preset);

        // The no-primary entry has a null MonitorId and is always first in PrimaryChoices.
        // ApplyMonitors rebuilds the list in the same shape.
        var noPrimary = new PrimaryDisplayChoice(null, AppLocalization.Localizer.Translate(Resources.UiStrings.hL()));
        PrimaryChoices.Add(noPrimary);

        var monitorArray = monitors.ToArray();
        monitorEditors = monitorArray;
        // With no profiles passed, the constructor starts with none, whereas ApplyMonitors falls
        // back to each monitor's Profile.
        monitorProfiles = knownProfiles is null ? [] : [.. knownProfiles];
        // Every connected monitor id is listed here.
        ignoredStableIds = [.. monitorArray.Select(m => m.Id)];
        foreach (var monitor in monitorArray)
        {
            Assignments.Add(CreateAssignment(monitor));
            PrimaryChoices.Add(new PrimaryDisplayChoice(monitor.Id, monitor.DisplayName));
        }

        foreach (var assignment in Assignments)
        {
            SubscribeAssignment(assignment);
        }

        // Only PrimaryDisplayAssignment targets naming exactly one display count, and the last one
        // wins. For targets ["A"], ["B","C"] and ["D"] the result is "D"; with none the result is
        // null.
        var primaryAssignment = model.Assignments.OfType<PrimaryDisplayAssignment>()
            .Select(a => a.Target).OfType<DisplaysTarget>().Where(t => t.DisplayIds.Length == 1)
            .Select(t => t.DisplayIds[0]).LastOrDefault();
        primaryDisplayId = primaryAssignment;
        // Assigned to the field, not the property, so no notification is raised and
        // hasPrimaryDisplay and needsModelSync stay untouched. A null id matches the no-primary
        // entry, since string.Equals(null, null) is true.
        selectedPrimaryChoice = PrimaryChoices.FirstOrDefault(p => string.Equals(p.MonitorId, primaryAssignment, StringComparison.OrdinalIgnoreCase)) ?? noPrimary;
        UpdatePrimaryFlags();

        // The commands are created only here, so the command properties are null until this point.
        captureAllCommand = new RelayCommand(CaptureInitialState, HasViewAssignments);
        updateExistingAssignmentsCommand = new RelayCommand(CaptureLiveValues, HasModelAssignments);
        captureDefaultCommand = new RelayCommand(UpdateLiveState, HasViewAssignments);
        refreshEmptyStateAddOptionsCommand = new RelayCommand(RefreshAllTargetOptions, null);
        toggleHomeVisibilityCommand = new RelayCommand(ToggleHiddenOnHome, null);

        // Window placements are rebuilt before targets.
        RebuildWindowPlacements();
        RebuildTargets();
    }

    private PresetAssignmentViewModel CreateAssignment(MonitorEditorViewModel monitor)
    {
        // Later model assignments override earlier ones for the same monitor.
        var inputAssignment = FindLastAssignment<InputAssignment>(Model, monitor.Id);
        // Pairs keyed 0 are dropped, and for a repeated feature code the last value wins.
        // Brightness assignments of 40 and then 70 leave 70.
        var featureValues = Model.Assignments
            .Where(a => MatchesDisplayId(a, monitor.Id))
            .Select(FeatureValue)
            .Where(pair => pair.Key != 0)
            .GroupBy(pair => pair.Key)
            .ToDictionary(group => group.Key, group => group.Last().Value);
        var scaleValue = FindLastAssignment<ScaleAssignment>(Model, monitor.Id)?.Percentage;
        var refreshValue = FindLastAssignment<RefreshAssignment>(Model, monitor.Id)?.Hertz;
        var resolutionValue = FindLastAssignment<ResolutionAssignment>(Model, monitor.Id)?.Resolution;
        var adjustmentFeatures = BuildFeatures(monitor);

        return new PresetAssignmentViewModel(
            monitor.Id,
            monitor.DisplayName,
            monitor.Inputs.Select(input => new InputChoice(input.Code, input.Name)),
            inputAssignment?.Input,
            adjustmentFeatures,
            featureValues,
            monitor.Snapshot.DisplayScale,
            scaleValue,
            monitor.Snapshot.RefreshRates,
            refreshValue,
            monitor.Snapshot.Resolution,
            resolutionValue,
            monitor.Snapshot.DisplayModes,
            monitor.Snapshot.CurrentInput,
            !monitor.Snapshot.CurrentInputIsInferred,
            monitor.Snapshot.IsPrimary);
    }

    private List<MonitorFeature> BuildFeatures(MonitorEditorViewModel monitor)
    {
        // Only brightness (0x10) and contrast (0x12) are offered as editable features.
        var groupCapableBrightness = monitor.Snapshot.Capabilities.AdjustableFeatures
            .Where(f => f.Code is 0x10 or 0x12)
            .ToList();
        var baseline = brightnessReader?.Invoke(monitor.Id);
        // Only codes 0x10 and 0x12 survive the filter above, so this index finds the first 0x10
        // entry or is -1.
        var nativeBrightnessIndex = groupCapableBrightness.FindIndex(f => f.Code is 0x10 or 0x13);

        // The baseline percent is rescaled to the feature's own range, using banker's rounding. A
        // baseline of 50 with a MaximumValue of 255 gives 127.5, which rounds to 128.
        if (baseline.HasValue && nativeBrightnessIndex >= 0)
        {
            var value = baseline.GetValueOrDefault();
            var feature = groupCapableBrightness[nativeBrightnessIndex];
            groupCapableBrightness[nativeBrightnessIndex] = feature with
            {
                CurrentValue = (uint)global::System.Math.Round(value * (double)feature.MaximumValue / 100.0)
            };
        }
        else if (monitor.Snapshot.Capabilities.SupportsBrightness &&
            (baseline ?? monitor.Snapshot.Brightness) is { } percent)
        {
            // A synthetic continuous 0x10 feature with a range of 0 to 100 is added only when the
            // monitor has no native entry. If a native entry exists but there is no baseline, that
            // entry is left unchanged.
            if (nativeBrightnessIndex < 0)
            {
                groupCapableBrightness.Add(new MonitorFeature(0x10, AppLocalization.Localizer.Translate(Resources.UiStrings.Gf()), FeatureKind.Continuous, percent, 100));
            }
        }

        return groupCapableBrightness;
    }

    internal void ApplyMonitors(IEnumerable<MonitorEditorViewModel> monitors, IEnumerable<MonitorProfile>? knownProfiles = null)
    {
        isApplyingMonitors = true;
        try
        {
            // ToDictionary throws if two rows have ids that differ only in case, so Assignments
            // must not contain such a pair.
            var oldAssignmentsByMonitorId = Assignments.ToDictionary(a => a.MonitorId, StringComparer.OrdinalIgnoreCase);
            var monitorArray = monitors.ToArray();
            // Both calls run before monitorEditors is replaced, so anything they read from that
            // field still describes the previous monitors.
            AddMissingAssignments(oldAssignmentsByMonitorId, monitorArray);
            RefreshSavedSettings();

            // Captured before the choices are rebuilt; the stored id takes precedence over the
            // current selection.
            var selectedPrimary = primaryDisplayId ?? selectedPrimaryChoice?.MonitorId;
            monitorEditors = monitorArray;
            monitorProfiles = knownProfiles is null ? monitorEditors.Select(m => m.Profile).ToArray() : [.. knownProfiles];
            ignoredStableIds = [.. monitorEditors.Select(m => m.Id)];
            RemoveOrphanedAssignments();
            PruneKnownKeys();

            var reusedAssignments = new List<PresetAssignmentViewModel>(monitorEditors.Length);
            // Each row is reused first from the old rows, then from targetlessAssignments (which
            // removes it there), and only otherwise created. Reused rows get freshly built
            // features and an input map. Old rows whose monitor is gone are left out of
            // reusedAssignments.
            foreach (var monitor in monitorEditors)
            {
                if (oldAssignmentsByMonitorId.TryGetValue(monitor.Id, out var assignment) ||
                    targetlessAssignments.Remove(monitor.Id, out assignment))
                {
                    assignment.ApplySnapshot(monitor, BuildFeatures(monitor), BuildInputCodeMap(monitor.Id));
                }
                else
                {
                    assignment = CreateAssignment(monitor);
                }

                reusedAssignments.Add(assignment);
            }

            ReorderAssignments(reusedAssignments);

            // Every choice is a new instance, so the old selectedPrimaryChoice object is never
            // kept.
            PrimaryChoices.Clear();
            var noPrimary = new PrimaryDisplayChoice(null, AppLocalization.Localizer.Translate(Resources.UiStrings.hL()));
            PrimaryChoices.Add(noPrimary);
            foreach (var monitor in monitorEditors)
            {
                PrimaryChoices.Add(new PrimaryDisplayChoice(monitor.Id, monitor.DisplayName));
            }

            // The selection is matched by id against the new choices and written to the field,
            // bypassing the setter. Suppose the selection was "B" and the monitors are now A and
            // C. The choice falls back to no-primary, but primaryDisplayId keeps "B", so a later
            // call selects B again when it reconnects.
            selectedPrimaryChoice = PrimaryChoices.FirstOrDefault(p => string.Equals(p.MonitorId, selectedPrimary, StringComparison.OrdinalIgnoreCase)) ?? noPrimary;
            if (selectedPrimaryChoice?.MonitorId is null)
            {
                primaryDisplayId = selectedPrimary is not null && monitorEditors.All(m => !string.Equals(m.Id, selectedPrimary, StringComparison.OrdinalIgnoreCase))
                    ? selectedPrimary
                    : null;
            }
            else
            {
                primaryDisplayId = selectedPrimaryChoice.MonitorId;
            }
            UpdatePrimaryFlags();
            // The choice list and the selection were changed through fields, so notifications are
            // raised by hand.
            Raise(Resources.UiStrings.aUE());
            Raise(Resources.UiStrings.aUC());
            RebuildTargets();
            ReloadWindowPlacements();
            Raise(Resources.UiStrings.aUe());
            // The set of rows has changed, so each command re-evaluates whether it can run.
            CaptureAllCommand?.RaiseCanExecuteChanged();
            UpdateExistingAssignmentsCommand?.RaiseCanExecuteChanged();
            CaptureDefaultCommand?.RaiseCanExecuteChanged();
        }
        finally
        {
            isApplyingMonitors = false;
        }
    }

    /// <summary>
    /// Returns true only if the model placements, a window placement editor or a parked row were
    /// removed. Clearing the id-keyed sets does not count as a change.
    /// </summary>
    internal bool RemoveAssignment(string monitorId, IReadOnlyList<MonitorProfile> knownProfiles)
    {
        bool changed = SettingsViewModel.RemoveDisplayFromPlacements(Model, monitorId);

        // Materialised with ToArray first, because removing from WindowPlacements while the Where
        // query is still enumerating it would throw.
        var windows = WindowPlacements.Where(window => window.TargetsMonitor(monitorId)).ToArray();
        foreach (var window in windows)
        {
            WindowPlacements.Remove(window);
            changed = true;
        }

        if (targetlessAssignments.Remove(monitorId, out var targetlessAssignment))
        {
            UnsubscribeAssignment(targetlessAssignment);
            changed = true;
        }

        savedSettingsByMonitor.Remove(monitorId);
        inputSourceTargets.Remove(monitorId);
        knownProfileKeys.Remove(monitorId);
        baselinedAssignmentMonitorIds.Remove(monitorId);
        changedDisplayIds.Remove(monitorId);
        // The primary is cleared through fields with a manual notification, and hasPrimaryDisplay
        // goes back to false. The following ApplyMonitors then finds no stored id and keeps the
        // no-primary entry.
        if (string.Equals(primaryDisplayId, monitorId, StringComparison.OrdinalIgnoreCase))
        {
            primaryDisplayId = null;
            selectedPrimaryChoice = PrimaryChoices.FirstOrDefault(static p => p.MonitorId is null);
            hasPrimaryDisplay = false;
            Raise(Resources.UiStrings.aUC());
        }
        // Reapplies the current monitorEditors with the given profiles, so rows, primary choices,
        // targets and placements are rebuilt from the state cleared above. A monitor that is still
        // connected keeps its row.
        ApplyMonitors(monitorEditors, knownProfiles);
        Raise(Resources.UiStrings.aUF());
        Raise(Resources.UiStrings.aUf());
        Raise(Resources.UiStrings.fs());
        Raise(Resources.UiStrings.aUG());
        // A full refresh is raised only when something was actually removed.
        if (changed)
        {
            RaiseAllChanged();
        }

        return changed;
    }
}
