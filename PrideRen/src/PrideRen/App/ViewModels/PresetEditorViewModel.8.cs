/*
 * Holds the editable state of one preset and keeps it in line with the set of connected monitors.
 * It wraps a core `Preset`, builds one assignment row per monitor from that monitor's last saved
 * values, and offers main-display choices that always start with an "omit" entry. The constructor
 * takes a snapshot of the monitors, builds the rows and choices, restores the saved main display,
 * and only then creates the commands. `ApplyMonitors` runs when the monitor set changes: it parks
 * rows for monitors that have gone away, reuses or creates rows for connected ones, and carries
 * the main-display choice across. Hotkey and topology storage are reached only through delegates
 * passed in, which fall back to stubs.
 */
using System.Collections.ObjectModel;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

/// <summary>Mutable editor state for one preset.</summary>
public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Monitor ids in the same order as `monitorEditors`; rebuilt whenever that array is replaced.
    /// </summary>
    private string[] assignmentNames = Array.Empty<string>();
    private string presetName;
    private PrimaryDisplayChoice? selectedPrimary;
    /// <summary>
    /// Can hold the id of a monitor that is not connected, while `selectedPrimary` then shows the
    /// omit choice, so a saved main display survives a disconnect.
    /// </summary>
    private string? primaryDisplayId;
    private bool hasCapturedState;
    private bool needsModelSync;
    /// <summary>
    /// Read by the `SelectedPrimary` setter; while true, a selection change leaves `needsModelSync`
    /// as it is.
    /// </summary>
    private bool isApplyingPreset;
    /// <summary>
    /// These delegates are never null after construction, because missing ones are replaced with
    /// stubs.
    /// </summary>
    private readonly Func<Guid, string?> hotkeyGetter;
    private readonly Action<Guid, string?> hotkeySetter;
    private readonly Func<Guid, string?> topologyGetter;
    private readonly Action<Guid, string?> topologyChangedCallback;
    private readonly Action<string>? displayChangedCallback;
    /// <summary>
    /// True only while `ApplyMonitors` runs; its `finally` block resets it.
    /// </summary>
    private bool isApplying;
    /// <summary>
    /// Exposed as `EditRevision`.
    /// </summary>
    private int refreshCounter;
    private readonly Preset preset;
    private readonly HotkeyEditorViewModel hotkeyEditor;
    private readonly RelayCommand captureTopologyRelay;
    private readonly RelayCommand clearTopologyRelay;
    private readonly RelayCommand captureAllRelay;
    private readonly RelayCommand updateAssignmentsRelay;
    private readonly RelayCommand captureDefaultRelay;
    private readonly RelayCommand captureStateRelay;
    private readonly RelayCommand refreshAddOptionsRelay;
    private MonitorEditorViewModel[] monitorEditors = Array.Empty<MonitorEditorViewModel>();
    private MonitorProfile[] monitorProfiles = Array.Empty<MonitorProfile>();
    /// <summary>
    /// Id sets and maps here compare case-insensitively, so "DISPLAY1" and "display1" are the same
    /// monitor.
    /// </summary>
    private readonly HashSet<string> assignedIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> knownDisplayIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rows for monitors that are currently disconnected, keyed by id; `StashMissingAssignments`
    /// fills it and `ApplyMonitors` takes rows back out when the id returns.
    /// </summary>
    private readonly Dictionary<string, PresetAssignmentViewModel> assignmentViewModels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AssignmentSettingKey> pendingStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by row instance, not by monitor id.
    /// </summary>
    private readonly HashSet<PresetAssignmentViewModel> editedAssignments = new();
    private readonly Dictionary<PresetAssignmentViewModel, System.ComponentModel.PropertyChangedEventHandler> assignmentChangeHandlers = new();
    private readonly Dictionary<PresetAssignmentViewModel, System.Collections.Specialized.NotifyCollectionChangedEventHandler> collectionHandlers = new();
    private readonly Dictionary<PresetAssignmentViewModel, Dictionary<PresetFeatureViewModel, System.ComponentModel.PropertyChangedEventHandler>> featureChangeHandlers = new();
    private readonly HashSet<string> pendingTargetIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> activeTargetIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<PresetAssignmentViewModel> assignmentItems = new();
    private readonly ObservableCollection<PresetTargetEditorViewModel> targetItems = new();
    private readonly ObservableCollection<PresetAdvancedTargetViewModel> advancedItems = new();
    private readonly ObservableCollection<PresetAddSettingOptionViewModel> addOptionItems = new();
    private readonly ObservableCollection<PrimaryDisplayChoice> primaryItems = new();

    /// <summary>Gets the underlying core model.</summary>
    public Preset Model => preset;

    /// <summary>Gets or sets the preset name.</summary>
    public string Name { get => presetName; set => Set(ref presetName, value); }

    /// <summary>Gets the hotkey editor for this preset.</summary>
    public HotkeyEditorViewModel Hotkey => hotkeyEditor;

    /// <summary>Gets monitor assignments for this preset.</summary>
    public ObservableCollection<PresetAssignmentViewModel> Assignments => assignmentItems;
    public ObservableCollection<PresetTargetEditorViewModel> Targets => targetItems;
    public ObservableCollection<PresetAdvancedTargetViewModel> AdvancedTargets => advancedItems;
    public ObservableCollection<PresetAddSettingOptionViewModel> EmptyStateAddOptions => addOptionItems;
    /// <summary>
    /// Counts the saved model assignments, not the editor rows, so a preset with rows for every
    /// monitor but nothing saved reports false.
    /// </summary>
    public bool HasAssignments => Model.Assignments.Count > 0;

    public bool HasNoAssignments => !HasAssignments;

    public bool HasAdvancedTargets => AdvancedTargets.Count > 0;

    public bool HasEmptyStateAddOptions => EmptyStateAddOptions.Count > 0;

    /// <summary>
    /// Computed on each read, so `ApplyMonitors` raises its change by hand after replacing the
    /// rows.
    /// </summary>
    public bool HasConnectedTargets => Targets.Any(static target => target.IsConnected);

    /// <summary>Gets a revision counter for editor changes.</summary>
    public int EditRevision => refreshCounter;

    /// <summary>Gets the explanation shown for an omitted display-main assignment.</summary>
    public string CaptureDefaultHint =>
        Localizer.Translate(HasAssignments ? ThemeWordKeys.CaptureDefaultChangedBaselineHint : ThemeWordKeys.CaptureDefaultNoChangesHint);

    /// <summary>Gets main-display choices.</summary>
    public ObservableCollection<PrimaryDisplayChoice> PrimaryChoices => primaryItems;

    /// <summary>Gets or sets the main display.</summary>
    public PrimaryDisplayChoice? SelectedPrimary
    {
        get => selectedPrimary;
        set
        {
            // `Set` returns false when the value is unchanged; the early return skips marking
            // state as captured and refreshing the flags.
            if (!Set(ref selectedPrimary, value))
            {
                return;
            }

            // The omit choice has a null `MonitorId`, so picking it clears the stored id.
            primaryDisplayId = value?.MonitorId;
            hasCapturedState = true;
            // Only a selection made outside preset application clears the pending model sync.
            if (!isApplyingPreset)
            {
                needsModelSync = false;
            }

            UpdatePrimaryFlags();
        }
    }

    /// <summary>Gets the display label for the saved-topology capture command.</summary>
    public string TopologyCaptureLabel =>
        !string.IsNullOrEmpty(topologyGetter(Model.Id))
            ? Localizer.Translate(ThemeWordKeys.ForgetTopology)
            : Localizer.Translate(ThemeWordKeys.CaptureTopology);

    /// <summary>Gets whether this preset has an explicit saved Windows topology.</summary>
    public bool IsTopologyCaptured => !string.IsNullOrEmpty(topologyGetter(Model.Id));

    /// <summary>
    /// Uses the same getter test as `IsTopologyCaptured`, so the badge and the label agree.
    /// </summary>
    public string TopologyStatusBadge =>
        Localizer.Translate(IsTopologyCaptured ? ThemeWordKeys.TopologyCaptured : ThemeWordKeys.TopologyNotCaptured);

    /// <summary>Gets the command that captures the saved Windows topology.</summary>
    public RelayCommand CaptureTopologyCommand => captureTopologyRelay;

    /// <summary>Gets the command that clears the saved Windows topology.</summary>
    public RelayCommand ClearTopologyCommand => clearTopologyRelay;

    public RelayCommand CaptureAllCommand => captureAllRelay;

    public RelayCommand UpdateExistingAssignmentsCommand => updateAssignmentsRelay;

    public RelayCommand CaptureDefaultCommand => captureDefaultRelay;

    public RelayCommand CaptureCurrentStateCommand => captureStateRelay;

    public RelayCommand RefreshEmptyStateAddOptionsCommand => refreshAddOptionsRelay;

    /// <summary>Gets or sets the swatch color hex.</summary>
    public string Color
    {
        get => Model.Color;
        set
        {
            // Unlike `Name`, which only keeps a local copy, `Color` writes straight through to the
            // model.
            if (Model.Color == value)
            {
                return;
            }

            Model.Color = value;
            Raise(nameof(Color));
        }
    }

    /// <summary>
    /// `manualAssignmentEditObserved` may stay null, unlike the four getter and setter delegates.
    /// </summary>
    public PresetEditorViewModel(
        Preset model,
        IEnumerable<MonitorEditorViewModel> monitors,
        IEnumerable<MonitorProfile>? knownProfiles = null,
        Func<Guid, string?>? getHotkeyGesture = null,
        Action<Guid, string?>? setHotkeyGesture = null,
        Func<Guid, string?>? getTopologySignature = null,
        Action<Guid, string?>? setTopologySignature = null,
        Action<string>? manualAssignmentEditObserved = null)
    {
        preset = model;
        presetName = model.Name;
        this.displayChangedCallback = manualAssignmentEditObserved;
        // Null delegates become stubs: the getters return null, meaning "no hotkey" or "no
        // topology", and the setters do nothing.
        this.hotkeyGetter = getHotkeyGesture ?? (static _ => null);
        this.hotkeySetter = setHotkeyGesture ?? ((_, _) => { });
        this.topologyGetter = getTopologySignature ?? (static _ => null);
        this.topologyChangedCallback = setTopologySignature ?? ((_, _) => { });
        // The hotkey editor reads and writes through `LoadPresetName` and `SavePresetName`.
        hotkeyEditor = new HotkeyEditorViewModel(ThemeWordKeys.MonitorConfiguration, LoadPresetName, SavePresetName, HotkeyActionKind.Preset);
        // The omit entry, with a null monitor id, is added before any monitor so it is always the
        // first choice.
        var omitPrimary = new PrimaryDisplayChoice(null, Localizer.Translate(ThemeWordKeys.OmitMainMonitor));
        PrimaryChoices.Add(omitPrimary);

        // The sequence is materialized once, so the caller's enumerable is walked a single time.
        var monitorSnapshot = monitors.ToArray();
        monitorEditors = monitorSnapshot;
        monitorProfiles = knownProfiles?.ToArray() ?? Array.Empty<MonitorProfile>();
        assignmentNames = monitorSnapshot.Select(static monitor => monitor.Id).ToArray();
        foreach (var monitor in monitorSnapshot)
        {
            Assignments.Add(CreateAssignment(monitor));
            PrimaryChoices.Add(new PrimaryDisplayChoice(monitor.Id, monitor.DisplayName));
        }

        // Subscriptions run in a second pass, after every row is in `Assignments`.
        foreach (var assignment in Assignments)
        {
            SubscribeAssignment(assignment);
        }

        // Only primary-display assignments whose target is a `DisplaysTarget` with exactly one id
        // count, and the last one wins. For example, targets [A], then [B, C], then [D] give D,
        // because [B, C] is skipped.
        var savedPrimaryMonitorId = model.Assignments.OfType<PrideRen.Core.Models.PrimaryDisplayAssignment>()
            .Select(static assignment => assignment.Target)
            .OfType<PrideRen.Core.Models.DisplaysTarget>()
            .Where(static target => target.DisplayIds.Count() == 1)
            .Select(static target => target.DisplayIds.First())
            .LastOrDefault();
        primaryDisplayId = savedPrimaryMonitorId;
        // Writes the backing field directly, so the setter's side effects do not run and
        // `hasCapturedState` stays false. If the saved id matches no connected monitor, the omit
        // choice is selected while `primaryDisplayId` keeps the id.
        selectedPrimary = PrimaryChoices.FirstOrDefault(choice => string.Equals(choice.MonitorId, savedPrimaryMonitorId, StringComparison.OrdinalIgnoreCase)) ?? omitPrimary;
        UpdatePrimaryFlags();
        // The commands are built after the state that their can-execute checks read.
        captureTopologyRelay = new RelayCommand(RaiseTopologyChanged, HasCapturedStableIds);
        clearTopologyRelay = new RelayCommand(ClearTopologySignature, CanUseTopology);
        captureAllRelay = new RelayCommand(LoadFromModel, HasAssignmentViewModels);
        updateAssignmentsRelay = new RelayCommand(ApplyCapturedValues, HasModelAssignments);
        captureDefaultRelay = new RelayCommand(RefreshFromModel, HasEditorAssignments);
        refreshAddOptionsRelay = new RelayCommand(RebuildAllTargets, null);
        // Capture-current-state and capture-all are the same command instance, so they share one
        // handler and one can-execute check.
        captureStateRelay = CaptureAllCommand;
        RebuildTargets();
    }

    /// <summary>
    /// For each kind of setting, the last saved assignment for this monitor wins; each lookup
    /// yields null when nothing is saved.
    /// </summary>
    private PresetAssignmentViewModel CreateAssignment(MonitorEditorViewModel monitor)
    {
        byte? input = FindLastAssignment<PrideRen.Core.Models.InputAssignment>(Model, monitor.Id)?.Input;
        // Brightness values are grouped by feature code, skipping code 0, and the last percentage
        // per code is kept. For example, saved 0x10 at 40 and then at 60 gives {0x10: 60}.
        var brightnessTargets = Model.Assignments
            .Where(assignment => string.Equals(assignment.Target.MonitorId, monitor.Id, StringComparison.OrdinalIgnoreCase))
            .OfType<PrideRen.Core.Models.BrightnessAssignment>()
            .Where(assignment => assignment.Feature != 0)
            .GroupBy(assignment => assignment.Feature)
            .ToDictionary(group => group.Key, group => group.Last().Percentage);
        uint? scale = FindLastAssignment<PrideRen.Core.Models.ScaleAssignment>(Model, monitor.Id)?.Percentage;
        double? refresh = FindLastAssignment<PrideRen.Core.Models.RefreshAssignment>(Model, monitor.Id)?.Hertz;
        var resolution = FindLastAssignment<PrideRen.Core.Models.ResolutionAssignment>(Model, monitor.Id)?.Resolution;
        var features = BuildFeatures(monitor);
        return new PresetAssignmentViewModel(
            monitor.Id,
            monitor.DisplayName,
            monitor.Inputs.Select(static input => new InputChoice(input.Value, input.Label)),
            input,
            features,
            brightnessTargets,
            monitor.Snapshot.DisplayScale,
            scale,
            monitor.Snapshot.RefreshRates,
            refresh,
            monitor.Snapshot.Resolution,
            resolution,
            monitor.Snapshot.DisplayModes,
            monitor.Snapshot.CurrentInput,
            !monitor.Snapshot.CurrentInputIsInferred,
            monitor.Snapshot.IsPrimary);
    }

    private static List<PrideRen.Core.Models.MonitorFeature> BuildFeatures(MonitorEditorViewModel monitor)
    {
        // Only brightness and contrast codes are kept from the monitor's adjustable features.
        var list = monitor.Snapshot.Capabilities.AdjustableFeatures
            .Where(static feature => feature.Code is PrideRen.Core.Models.FeatureCodes.Brightness or PrideRen.Core.Models.FeatureCodes.Contrast)
            .ToList();
        // When the monitor supports brightness and reports a current value but no feature 0x10 is
        // listed, a continuous 0x10 entry with the translated brightness label is added, using
        // that value and a maximum of 100. The `All` check keeps the code from appearing twice.
        if (monitor.Snapshot.Capabilities.SupportsBrightness && monitor.Snapshot.Brightness is { } brightness
            && list.All(static feature => feature.Code != 0x10))
        {
            list.Add(new PrideRen.Core.Models.MonitorFeature(
                0x10,
                Localizer.Translate(ThemeWordKeys.Brightness),
                PrideRen.Core.Models.FeatureKind.Continuous,
                brightness,
                100u));
        }

        return list;
    }

    internal void ApplyMonitors(
        IEnumerable<MonitorEditorViewModel> monitors,
        IEnumerable<MonitorProfile>? knownProfiles = null)
    {
        // The flag is cleared in `finally`, so it resets even if a step throws.
        isApplying = true;
        try
        {
        // Keyed by monitor id; `ToDictionary` throws if two rows share an id that differs only in
        // case.
        var currentAssignments = Assignments.ToDictionary(
            static assignment => assignment.MonitorId,
            StringComparer.OrdinalIgnoreCase);
        var monitorSnapshot = monitors.ToArray();
        // Rows are parked while the old snapshot is still in place; it is replaced a few lines
        // later.
        StashMissingAssignments(currentAssignments, monitorSnapshot);
        RebuildSettingSnapshots();

        // Prefers `primaryDisplayId` because it may name a disconnected monitor while
        // `selectedPrimary` shows omit.
        var selectedAfterUpdate = primaryDisplayId ?? selectedPrimary?.MonitorId;
        monitorEditors = monitorSnapshot;
        // With no profiles given, each monitor's own profile is used, whereas the constructor
        // falls back to an empty array.
        monitorProfiles = knownProfiles?.ToArray() ?? monitorEditors.Select(static monitor => monitor.Profile).ToArray();
        assignmentNames = monitorEditors.Select(static monitor => monitor.Id).ToArray();
        RemoveStaleAssignments();
        PruneKnownIds();

        var rows = new List<PresetAssignmentViewModel>(monitorEditors.Length);
        foreach (var monitor in monitorEditors)
        {
            // Three sources, tried in order: the current row, then a row parked earlier (removed
            // from the map as it is taken back), then a fresh row. Rows that are reused are
            // refreshed with new features and saved values.
            if (currentAssignments.TryGetValue(monitor.Id, out var assignment))
            {
                assignment.Update(monitor, BuildFeatures(monitor), GetFeatureValues(monitor.Id));
            }
            else if (assignmentViewModels.Remove(monitor.Id, out assignment))
            {
                assignment.Update(monitor, BuildFeatures(monitor), GetFeatureValues(monitor.Id));
            }
            else
            {
                assignment = CreateAssignment(monitor);
            }

            rows.Add(assignment);
        }

        // The rows follow the order of the new monitor list.
        SetAssignments(rows);
        PrimaryChoices.Clear();
        var omitPrimary = new PrimaryDisplayChoice(null, Localizer.Translate(ThemeWordKeys.OmitMainMonitor));
        PrimaryChoices.Add(omitPrimary);
        foreach (var monitor in monitorEditors)
        {
            PrimaryChoices.Add(new PrimaryDisplayChoice(monitor.Id, monitor.DisplayName));
        }

        // Writes the field directly; the change notification is raised after the flags are
        // updated.
        selectedPrimary = PrimaryChoices.FirstOrDefault(choice => string.Equals(choice.MonitorId, selectedAfterUpdate, StringComparison.OrdinalIgnoreCase)) ?? omitPrimary;
        if (selectedPrimary is null || selectedPrimary.MonitorId is null)
        {
            // With omit selected, the previous id is kept only if no connected monitor has it. For
            // example, previous id B with A and C connected keeps B; a null previous id stays
            // null.
            primaryDisplayId = selectedAfterUpdate is not null && monitorEditors.All(monitor => !string.Equals(monitor.Id, selectedAfterUpdate, StringComparison.OrdinalIgnoreCase))
                ? selectedAfterUpdate
                : null;
        }
        else
        {
            primaryDisplayId = selectedPrimary.MonitorId;
        }

        UpdatePrimaryFlags();
        Raise(nameof(HasConnectedTargets));
        Raise(nameof(SelectedPrimary));
        RebuildTargets();
        Raise(nameof(TopologyCaptureLabel));
        // The null-conditional calls leave these lines harmless if they run before the commands
        // exist.
        CaptureTopologyCommand?.RaiseCanExecuteChanged();
        CaptureAllCommand?.RaiseCanExecuteChanged();
        UpdateExistingAssignmentsCommand?.RaiseCanExecuteChanged();
        CaptureDefaultCommand?.RaiseCanExecuteChanged();
        }
        finally
        {
            isApplying = false;
        }
    }

    /// <summary>
    /// Uses the same grouping as `CreateAssignment`: per monitor, feature code 0 skipped, last
    /// percentage per code.
    /// </summary>
    private IReadOnlyDictionary<byte, uint> GetFeatureValues(string monitorId) =>
        Model.Assignments
            .Where(assignment => string.Equals(assignment.Target.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase))
            .OfType<PrideRen.Core.Models.BrightnessAssignment>()
            .Where(assignment => assignment.Feature != 0)
            .GroupBy(assignment => assignment.Feature)
            .ToDictionary(group => group.Key, group => group.Last().Percentage);

    /// <summary>
    /// Parks the row of each current id not found among the connected monitors; an entry already
    /// parked under the same id is overwritten.
    /// </summary>
    private void StashMissingAssignments(
        IReadOnlyDictionary<string, PresetAssignmentViewModel> currentAssignments,
        IReadOnlyCollection<MonitorEditorViewModel> connectedMonitors)
    {
        var connectedIds = connectedMonitors.Select(static monitor => monitor.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in currentAssignments)
        {
            var monitorId = pair.Key;
            var assignment = pair.Value;
            if (!connectedIds.Contains(monitorId))
            {
                assignmentViewModels[monitorId] = assignment;
            }
        }
    }
}
