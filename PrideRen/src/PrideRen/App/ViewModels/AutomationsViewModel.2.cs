/*
 * Presents the automation rules stored in AppSettings as grouped rows, and edits either a selected
 * saved rule or an unsaved draft of a new one. Rebuild clears Rows, adds event rows and then
 * condition rows, and restores the selection by StableKey. Edits to a saved rule write straight
 * into the settings and call MutateRows, which rebuilds the rows and invokes the settings-mutated
 * callback. A draft keeps its values in the _draft fields until ConfirmDraft writes them into the
 * settings. IsDraft together with SelectedRow decides EditorKind, which every editor property
 * reads. Application rules also use a per-rule executable probe cache and an optional layer
 * controller that a one-second DispatcherTimer polls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.App.Services;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.App.Views;

namespace PrideRen.App.ViewModels;

public sealed partial class AutomationsViewModel : ObservableObject
{
    /// <summary>
    /// Shared settings object, mutated in place. Rows are rebuilt from it after each change and
    /// hold no copies of their own, so a change shows only after the next Rebuild.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Supplies the currently detected monitor editors. The default returns an empty list, and then
    /// IsMonitorMissing never flags a monitor and CanCaptureDisplaySet stays false.
    /// </summary>
    private readonly Func<IReadOnlyList<MonitorEditorViewModel>> _liveMonitors;
    /// <summary>
    /// While this returns true, missing-monitor annotations are withheld and capturing a display
    /// set is disabled, so monitors are not reported missing while detection is still running.
    /// </summary>
    private readonly Func<bool> _isDetecting;
    /// <summary>
    /// Invoked after each committed change: from MutateRows, from the idle activity flags, from
    /// idle target edits and from ConfirmDraft. The default does nothing.
    /// </summary>
    private readonly Action _settingsMutated;
    /// <summary>
    /// Gate consulted by DeleteSelected; returning false cancels the deletion. The default is
    /// ConfirmDeletion, which asks through a dialog.
    /// </summary>
    private readonly Func<AutomationRowViewModel, bool> _confirmDelete;
    /// <summary>
    /// Optional. When null, ExecutablePresentsNow reports every path as present, so no rule is ever
    /// shown with a stranded path.
    /// </summary>
    private readonly IApplicationProcessProvider? _processProvider;
    /// <summary>
    /// Optional. When null, no application rule is ever active, the refresh timer does not start
    /// and RestoreApplicationAsync returns at once.
    /// </summary>
    private readonly IApplicationLayerController? _applicationLayer;
    /// <summary>
    /// Set only between StartRefreshTimer and StopRefreshTimer; a non-null value is what stops a
    /// second timer from being started.
    /// </summary>
    private DispatcherTimer? _refreshTimer;
    /// <summary>Cached executable presence per automation, keyed by the path it was probed for.</summary>
    private readonly Dictionary<Guid, (string? Path, bool Presents)> _executableProbe = new();
    /// <summary>
    /// Application identity being drafted. While IsDraft is true it is what
    /// CurrentApplicationTrigger returns, and scope edits change this object directly; ConfirmDraft
    /// stores a copy of it.
    /// </summary>
    private ApplicationAutomationTrigger? _triggerDraft;
    /// <summary>
    /// Trimmed search text from the last FilterTypeOptions call; empty means every option is shown.
    /// </summary>
    private string _presetSearch = string.Empty;
    /// <summary>
    /// Id of the application rule last deactivated through RestoreApplicationAsync.
    /// ShowApplicationRestoreConfirmation is true while that rule is selected and no longer active.
    /// </summary>
    private Guid? _clearingRestoredAutomationId;
    /// <summary>
    /// Existing rule that blocked the last application identity or scope change as a strict
    /// duplicate; null when there is no conflict. Change it only through SetApplicationEditConflict
    /// so that the bindings and the view command are refreshed.
    /// </summary>
    private Automation? _applicationEditConflict;
    /// <summary>
    /// Kind of the open draft; null when no draft is open. EditorKind reads it while IsDraft is
    /// true.
    /// </summary>
    private AutomationRuleKind? _draftKind;
    /// <summary>
    /// Monitor stable id targeted by a schedule draft; null means the global schedule.
    /// </summary>
    private string? _scheduleMonitorId;
    /// <summary>
    /// Preset picked in the draft; BeginDraft and BeginApplicationDraft reset it to null.
    /// </summary>
    private Guid? _selectedPresetId;
    /// <summary>
    /// Draft low-battery threshold. The default of 30 matches the fallback used for saved rules,
    /// and any value must be one of the LowBatteryThresholdOptions percents for
    /// SelectedLowBatteryThreshold to resolve.
    /// </summary>
    private int _draftLowBatteryThreshold = 30;
    /// <summary>
    /// Seeded from the settings when an idle draft begins and written back by ConfirmDraft.
    /// </summary>
    private int _draftIdleTimeoutMinutes;
    /// <summary>
    /// Shared by idle and schedule drafts. The Brightness setter keeps it within 0..100.
    /// </summary>
    private uint _draftBrightness;
    /// <summary>
    /// Idle draft flag, copied from the settings in BeginDraft and committed in ConfirmDraft.
    /// </summary>
    private bool _draftIdleFullscreenIsActivity;
    /// <summary>
    /// Idle draft flag, copied from the settings in BeginDraft and committed in ConfirmDraft.
    /// </summary>
    private bool _draftIdleMediaIsActivity;
    /// <summary>
    /// Holds the editor text for both schedule drafts and saved schedule rules; LoadSelectedRow
    /// fills it from the settings, and invalid text stays here without being written.
    /// </summary>
    private string _scheduleStart = string.Empty;
    /// <summary>
    /// Editor text for the schedule end, handled the same way as _scheduleStart.
    /// </summary>
    private string _scheduleEnd = string.Empty;
    /// <summary>
    /// Signature captured for a display-set draft; empty until CaptureDisplaySet succeeds or after
    /// ClearDisplaySet.
    /// </summary>
    private string _draftDisplaySetSignature = string.Empty;

    /// <summary>
    /// Null callbacks are replaced with inert defaults so that every member can call them without
    /// null checks.
    /// </summary>
    public AutomationsViewModel(
        AppSettings settings,
        Func<IReadOnlyList<MonitorEditorViewModel>>? liveMonitors = null,
        Func<bool>? isDetecting = null,
        Action? settingsMutated = null,
        Func<AutomationRowViewModel, bool>? confirmDelete = null,
        IApplicationProcessProvider? applicationProcessProvider = null,
        IApplicationLayerController? applicationLayerController = null)
    {
        _settings = settings;
        _liveMonitors = liveMonitors ?? (() => Array.Empty<MonitorEditorViewModel>());
        _isDetecting = isDetecting ?? (() => false);
        _settingsMutated = settingsMutated ?? (() => { });
        _confirmDelete = confirmDelete ?? ConfirmDeletion;
        _processProvider = applicationProcessProvider;
        _applicationLayer = applicationLayerController;
        // The grouped view wraps Rows, so it sees the rows Rebuild adds. Rows are grouped by their
        // translated GroupLabel, and because event rows are added before condition rows the event
        // group comes first.
        RowsView = new ListCollectionView(Rows);
        var group = new PropertyGroupDescription(nameof(AutomationRowViewModel.GroupLabel));
        RowsView.GroupDescriptions.Add(group);

        // Each CanExecute predicate reads live properties, but WPF re-queries it only when
        // RaiseCanExecuteChanged is called, which RefreshDraftState, RaiseAutomationChanges and
        // RaiseApplicationChanges do.
        ConfirmDraftCommand = new RelayCommand(ConfirmDraft, () => CanConfirmDraft);
        CancelDraftCommand = new RelayCommand(CancelDraft, () => IsDraft);
        DeleteRuleCommand = new RelayCommand(DeleteSelected, () => SelectedRow is not null && !IsDraft);
        CaptureDisplaySetCommand = new RelayCommand(CaptureDisplaySet, () => IsDisplaySetEditor && CanCaptureDisplaySet);
        ClearDisplaySetCommand = new RelayCommand(ClearDisplaySet, () => IsDraft && IsDisplaySetEditor && HasDisplaySetSignature);
        FollowApplicationNameCommand = new RelayCommand(FollowApplicationName, () => CanFollowApplicationName);
        RestoreApplicationCommand = new AsyncRelayCommand(RestoreApplicationAsync, () => ShowApplicationRestoreCta);
        ViewApplicationEditConflictCommand = new RelayCommand(ViewApplicationEditConflict, () => _applicationEditConflict is not null);

        // Runs last, so the first rows are built with every command already in place.
        Rebuild();
    }

    public ObservableCollection<AutomationRowViewModel> Rows { get; } = new();
    public ICollectionView RowsView { get; }
    public ObservableCollection<PresetSelectionOption> AvailablePresetOptions { get; } = new();
    public ObservableCollection<AutomationIdleTargetViewModel> IdleTargets { get; } = new();
    /// <summary>
    /// Fixed choices of 10 to 50 percent. SelectedLowBatteryThreshold looks up a stored percent
    /// with First, so the percent must be one of these values.
    /// </summary>
    public IReadOnlyList<BatteryThresholdOption> LowBatteryThresholdOptions { get; } =
    [
        new(10, "10%"),
        new(20, "20%"),
        new(30, "30%"),
        new(40, "40%"),
        new(50, "50%")
    ];

    public RelayCommand ConfirmDraftCommand { get; }
    public RelayCommand CancelDraftCommand { get; }
    public RelayCommand DeleteRuleCommand { get; }
    public RelayCommand CaptureDisplaySetCommand { get; }
    public RelayCommand ClearDisplaySetCommand { get; }

    public RelayCommand FollowApplicationNameCommand { get; }
    public AsyncRelayCommand RestoreApplicationCommand { get; }
    public RelayCommand ViewApplicationEditConflictCommand { get; }

    /// <summary>
    /// Gives other types in the assembly access to the optional process provider passed to the
    /// constructor.
    /// </summary>
    internal IApplicationProcessProvider? ProcessProvider => _processProvider;

    private AutomationRowViewModel? _selected;
    /// <summary>
    /// The rule being edited when no draft is open. While a draft is open it stays null.
    /// </summary>
    public AutomationRowViewModel? SelectedRow
    {
        get => _selected;
        set
        {
            // Choosing a row during a draft discards the draft first. CancelDraft sets SelectedRow
            // to null, so this setter runs again before the new value is stored.
            if (value is not null && IsDraft) CancelDraft();
            // Assigning the current value again changes nothing. Rebuild creates new row objects,
            // so reselecting the same rule after a rebuild still counts as a change and reloads
            // the editor.
            if (!Set(ref _selected, value)) return;
            ClearApplicationEditConflict();
            // Editor values are loaded only for saved rules; a draft keeps its own seeded values.
            if (!IsDraft) LoadSelectedRow();
            RaiseAutomationChanges();
        }
    }

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// False while a draft is open even when there are no rows, so the empty state does not hide
    /// the draft editor.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && !IsDraft;
    public bool HasSelection => SelectedRow is not null || IsDraft;
    public bool ShowSelectionHint => HasRows && !HasSelection;
    /// <summary>
    /// Backing field for IsDraft; assign it only through the property so that the change
    /// notifications are raised.
    /// </summary>
    private bool _isDraft;
    public bool IsDraft
    {
        get => _isDraft;
        // The setter is private: only BeginDraft, BeginApplicationDraft, ConfirmDraft and
        // CancelDraft change it, and each change re-raises every editor-level property.
        private set { if (Set(ref _isDraft, value)) RaiseAutomationChanges(); }
    }

    /// <summary>
    /// True only for a saved rule, which is the state in which DeleteRuleCommand may run.
    /// </summary>
    public bool IsExisting => SelectedRow is not null && !IsDraft;
    /// <summary>
    /// Every editor flag reads this kind: the draft kind while a draft is open, otherwise the
    /// selected row's kind, and null when there is neither.
    /// </summary>
    public AutomationRuleKind? EditorKind => IsDraft ? _draftKind : SelectedRow?.Kind;
    /// <summary>
    /// Application drafts use the app's name, other drafts use their kind label, and a draft with
    /// no kind uses a generic title. Saved rules show the row's Subject.
    /// </summary>
    public string EditorTitle =>
        IsDraft
            ? (_draftKind == AutomationRuleKind.Application
                ? ApplicationSubjectName
                : _draftKind is { } kind ? KindLabel(kind) : Localizer.Translate(Loc.Auto.AutomationsEditor))
            : SelectedRow?.Subject ?? string.Empty;
    /// <summary>
    /// Includes DisplaySet along with the six singleton event kinds, so those kinds share the
    /// simple event editor.
    /// </summary>
    public bool IsEventEditor => EditorKind is AutomationRuleKind.Battery
        or AutomationRuleKind.AcPower
        or AutomationRuleKind.LowBattery
        or AutomationRuleKind.SessionLock
        or AutomationRuleKind.SessionUnlock
        or AutomationRuleKind.Resume
        or AutomationRuleKind.DisplaySet;
    /// <summary>
    /// Turns on the threshold picker that is bound to SelectedLowBatteryThreshold.
    /// </summary>
    public bool IsLowBatteryEditor => EditorKind == AutomationRuleKind.LowBattery;
    public bool IsDisplaySetEditor => EditorKind == AutomationRuleKind.DisplaySet;
    public bool IsScheduleEditor => EditorKind == AutomationRuleKind.Schedule;
    public bool IsIdleEditor => EditorKind == AutomationRuleKind.Idle;
    /// <summary>
    /// Hidden while the stranded-path notice is showing, so a saved application rule whose file is
    /// absent shows that notice and not the general problem panel as well.
    /// </summary>
    public bool HasProblem => !IsDraft && SelectedRow?.HasProblem == true && !ShowApplicationPathWarning;
    /// <summary>
    /// Problem texts come from the row as CreateTriggerRow or CreateApplicationRuleRow built it;
    /// they are empty when no row is selected.
    /// </summary>
    public string ProblemTitle => SelectedRow?.ProblemTitle ?? string.Empty;
    public string ProblemBody => SelectedRow?.ProblemBody ?? string.Empty;
    public string ProblemRepairHint => SelectedRow?.RepairHint ?? string.Empty;
    /// <summary>
    /// True only when the selected row carries a repair hint.
    /// </summary>
    public bool HasProblemRepairHint => SelectedRow?.HasRepairHint == true;

    /// <summary>
    /// True for the idle and schedule editors, the same two kinds for which ConfirmDeletion adds
    /// the restore sentence.
    /// </summary>
    public bool ShowRuleEndRestoreAll => IsIdleEditor || IsScheduleEditor;

    /// <summary>
    /// True for both an application draft and a selected application rule.
    /// </summary>
    public bool IsApplicationEditor => EditorKind == AutomationRuleKind.Application;
    /// <summary>
    /// The single preset picker serves event rules, display-set rules and application rules alike.
    /// </summary>
    public bool ShowsSimplePresetPicker => IsEventEditor || IsApplicationEditor;

    /// <summary>
    /// Switches to the "missing" wording when a saved rule's PresetId matches no preset in the
    /// settings; drafts always get the standard label.
    /// </summary>
    public string PresetPickerLabel =>
        !IsDraft && SelectedRow?.Automation?.PresetId is { } presetId && !_settings.Presets.Any(preset => preset.Id == presetId)
            ? Localizer.Translate(Loc.Auto.AutomationsPresetToApplyMissing)
            : Localizer.Translate(Loc.Auto.AutomationsPresetToApply);

    /// <summary>
    /// Returns the draft object while drafting, otherwise the selected rule's trigger if it is an
    /// application trigger, and null otherwise. The scope setters change the object it returns.
    /// </summary>
    private ApplicationAutomationTrigger? CurrentApplicationTrigger =>
        IsDraft ? _triggerDraft : SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger;

    /// <summary>
    /// Resolves the preset id of the draft or of the selected rule against the current presets. The
    /// result is null when no preset is assigned or the assigned one was deleted.
    /// </summary>
    private Preset? CurrentApplicationPreset
    {
        get
        {
            var id = IsDraft ? _selectedPresetId : SelectedRow?.Automation?.PresetId;
            return id is null ? null : _settings.Presets.FirstOrDefault(preset => preset.Id == id.Value);
        }
    }

    /// <summary>
    /// An identity counts as complete when it has an executable name and, in ThisPath mode, also a
    /// path. For example, name "a.exe" in ThisPath mode with an empty path is incomplete.
    /// </summary>
    private bool CurrentApplicationIdentityIsComplete
    {
        get
        {
            var trigger = CurrentApplicationTrigger;
            return trigger is not null
                && !string.IsNullOrWhiteSpace(trigger.ExecutableName)
                && (trigger.MatchMode != ApplicationMatchMode.ThisPath || !string.IsNullOrWhiteSpace(trigger.ExecutablePath));
        }
    }

    /// <summary>
    /// Every restore, stay-applied and unapplied line reads this summary, so all of them vanish
    /// together when the editor is not for an application, the identity is incomplete or the preset
    /// cannot be found.
    /// </summary>
    private PresetSummarizer.PresetSummary? CurrentApplicationClassification =>
        IsApplicationEditor && CurrentApplicationIdentityIsComplete && CurrentApplicationPreset is { } preset
            ? PresetSummarizer.Summarize(preset.Assignments) : null;

    /// <summary>
    /// The name falls back from DisplayName to ExecutableName and then to the localized kind label;
    /// the result is empty only when there is no application trigger.
    /// </summary>
    public string ApplicationSubjectName
    {
        get
        {
            var trigger = CurrentApplicationTrigger;
            if (trigger is null) return string.Empty;
            var name = string.IsNullOrWhiteSpace(trigger.DisplayName) ? trigger.ExecutableName : trigger.DisplayName;
            return string.IsNullOrWhiteSpace(name) ? Localizer.Translate(Loc.Auto.KindApplication) : name;
        }
    }

    /// <summary>
    /// Half of a radio pair. The setter acts only on true, because the radio control also writes
    /// false to the option being deselected, and that must not switch the mode back.
    /// </summary>
    public bool ApplicationScopeIsSpecific
    {
        get => CurrentApplicationTrigger?.MatchMode == ApplicationMatchMode.ThisPath;
        set { if (value) SetApplicationMatchMode(ApplicationMatchMode.ThisPath); }
    }

    /// <summary>
    /// Any mode other than ThisPath counts as generic, so this and ApplicationScopeIsSpecific are
    /// never both true.
    /// </summary>
    public bool ApplicationScopeIsGeneric
    {
        get
        {
            var trigger = CurrentApplicationTrigger;
            return trigger is not null && trigger.MatchMode != ApplicationMatchMode.ThisPath;
        }
        set { if (value) SetApplicationMatchMode(ApplicationMatchMode.ExecutableName); }
    }

    /// <summary>
    /// Matches the guard in SetApplicationMatchMode, which refuses ThisPath when no path is known.
    /// </summary>
    public bool ApplicationScopeSpecificAvailable => !string.IsNullOrEmpty(CurrentApplicationTrigger?.ExecutablePath);
    /// <summary>
    /// Names the executable in the generic option's label; with no trigger the name is an empty
    /// string.
    /// </summary>
    public string ApplicationScopeGenericLabel => Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationScopeGeneric, [CurrentApplicationTrigger?.ExecutableName ?? string.Empty]);
    /// <summary>
    /// Empty in generic mode, so the path is shown only while the rule is tied to it.
    /// </summary>
    public string ApplicationScopePath => ApplicationScopeIsSpecific ? CurrentApplicationTrigger?.ExecutablePath ?? string.Empty : string.Empty;

    /// <summary>
    /// The stranded-path notice. A path-scoped rule fails closed when its
    /// executable moves, while a name match would keep working — so the panel
    /// offers one click to believe the name instead.
    /// </summary>
    public bool ShowApplicationPathWarning
    {
        get
        {
            // Only a saved application rule in ThisPath mode with a non-empty path can be
            // stranded; drafts and every other kind return false before any probe runs.
            if (IsDraft || SelectedRow?.Kind != AutomationRuleKind.Application
                || SelectedRow.Automation is not { Trigger: ApplicationAutomationTrigger
                    { MatchMode: ApplicationMatchMode.ThisPath, ExecutablePath.Length: > 0 } trigger } automation)
                return false;
            // The probe result is cached per automation id, so repeated reads by the bindings do
            // not check the file system again.
            return !ExecutablePresentsNow(automation.Id, trigger.ExecutablePath);
        }
    }

    /// <summary>
    /// Empty unless the warning is showing, so the formatted text never appears on its own.
    /// </summary>
    public string ApplicationPathWarningBody => ShowApplicationPathWarning
        ? Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationPathWarningBody, [ApplicationSubjectName])
        : string.Empty;

    /// <summary>
    /// Reads the selected rule's path whatever the mode is; the view pairs it with
    /// ShowApplicationPathWarning.
    /// </summary>
    public string ApplicationPathWarningPathText =>
        (SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger)?.ExecutablePath ?? string.Empty;

    /// <summary>
    /// Also needs an executable name: switching to ExecutableName mode without one would leave an
    /// identity that CurrentApplicationIdentityIsComplete treats as incomplete.
    /// </summary>
    public bool CanFollowApplicationName =>
        ShowApplicationPathWarning
        && !string.IsNullOrEmpty((SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger)?.ExecutableName);

    /// <summary>
    /// Names the executable that the rule would match by after following the name.
    /// </summary>
    public string FollowApplicationNameLabel => Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationScopeFollowName,
        [(SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger)?.ExecutableName ?? string.Empty]);

    /// <summary>
    /// Mirrors whether _applicationEditConflict is set; SetApplicationEditConflict raises it.
    /// </summary>
    public bool HasApplicationEditConflict => _applicationEditConflict is not null;

    /// <summary>
    /// A fixed message; ViewApplicationEditConflictCommand takes the user to the conflicting rule.
    /// </summary>
    public string ApplicationEditConflictMessage => HasApplicationEditConflict
        ? Localizer.Translate(Loc.Auto.AutomationsApplicationEditConflictMessage)
        : string.Empty;

    /// <summary>Notes another rule for the same executable under the other scope.</summary>
    private string ApplicationScopeDuplicateSiblingAdvisory(Automation selected, ApplicationAutomationTrigger trigger)
    {
        // Names are compared after ApplicationAutomationMatcher normalizes them; an empty
        // normalized name gives no advisory.
        var key = ApplicationAutomationMatcher.NormalizeExecutableName(trigger.ExecutableName);
        if (key.Length == 0) return string.Empty;

        // Skips null entries, the rule itself and every non-application rule.
        IEnumerable<Automation> others = (_settings.Automations ?? [])
            .Where(automation => automation is not null && automation.Id != selected.Id
                && automation.Trigger is ApplicationAutomationTrigger);

        // Looks only for the opposite scope. A ThisPath rule is annotated when a name-wide rule
        // for the same executable exists, and a name-wide rule is annotated when a ThisPath rule
        // exists. For example, a ThisPath rule for "Tool.exe" and an ExecutableName rule for
        // "tool.exe" match under the OrdinalIgnoreCase comparison.
        return trigger.MatchMode == ApplicationMatchMode.ThisPath
            ? others.Any(automation => automation.Trigger is ApplicationAutomationTrigger
                    { MatchMode: ApplicationMatchMode.ExecutableName } def
                && string.Equals(ApplicationAutomationMatcher.NormalizeExecutableName(def.ExecutableName), key, StringComparison.OrdinalIgnoreCase))
                ? Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationScopeSpecificDuplicate, [trigger.ExecutableName])
                : string.Empty
            : others.Any(automation => automation.Trigger is ApplicationAutomationTrigger { MatchMode: ApplicationMatchMode.ThisPath } def
                && string.Equals(ApplicationAutomationMatcher.NormalizeExecutableName(def.ExecutableName), key, StringComparison.OrdinalIgnoreCase))
                ? Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationScopeGenericDuplicate, [trigger.ExecutableName])
                : string.Empty;
    }

    /// <summary>
    /// Reuses a cached answer only when the cached path equals the requested one, so a rule whose
    /// path changed is checked again.
    /// </summary>
    private bool ExecutablePresentsNow(Guid automationId, string executablePath)
    {
        if (_executableProbe.TryGetValue(automationId, out var known) && known.Path == executablePath) return known.Presents;

        bool presents;
        try
        {
            // Without a provider every path counts as present. With one, a path is present when
            // DescribeExecutable returns a description.
            presents = _processProvider is null
                || _processProvider.DescribeExecutable(executablePath) is not null;
        }
        catch { presents = false; }
        // Either answer is cached until RefreshOnSettingsChange clears the cache or a repick or
        // deletion removes that entry.
        _executableProbe[automationId] = (executablePath, presents);
        return presents;
    }

    /// <summary>
    /// Used for every application rule, not only the selected one. A rule is active when the layer
    /// controller's active layer id equals the rule's id and the rule's preset still exists.
    /// </summary>
    private bool IsSelectedApplicationRunningAsIntended(Automation automation) =>
        _applicationLayer?.ActiveLayerId == automation.Id
        && automation.PresetId is { } presetId
        && _settings.Presets.Any(preset => preset.Id == presetId);

    /// <summary>
    /// Enabling refreshes probes and rows before the timer starts. Disabling only stops the timer
    /// and leaves the probe cache as it is.
    /// </summary>
    internal void SetRefreshEnabled(bool enabled)
    {
        if (enabled)
        {
            RefreshOnSettingsChange();
            StartRefreshTimer();
            return;
        }
        StopRefreshTimer();
    }

    internal void RefreshOnSettingsChange()
    {
        // Only application rows depend on the probe cache, so with an empty cache and no
        // application rows there is nothing to refresh and no rebuild happens.
        if (_executableProbe.Count == 0 && !Rows.Any(row => row.Kind == AutomationRuleKind.Application)) return;
        // Clearing first makes the rebuild probe every path again; the current selection key is
        // passed so that the same rule stays selected.
        _executableProbe.Clear();
        Rebuild(SelectedRow?.StableKey);
    }

    private void StartRefreshTimer()
    {
        // Does nothing when a timer already runs or there is no layer controller whose state could
        // be polled.
        if (_refreshTimer is not null || _applicationLayer is null) return;

        // A DispatcherTimer ticks on the UI thread, so each tick may update the rows and raise
        // bindings directly.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshTimer.Tick += OnRefreshTimerTick;
        _refreshTimer.Start();
        // Refreshes at once so the first state does not wait a full second.
        RefreshApplicationActivity();
    }

    internal void StopRefreshTimer()
    {
        // Clearing the field lets a later StartRefreshTimer create a new timer.
        _refreshTimer?.Stop();
        _refreshTimer = null;
    }

    /// <summary>
    /// Updates IsActive on the existing application rows in place. Nothing is rebuilt, so the
    /// selection and editor state are untouched while the timer polls.
    /// </summary>
    internal void RefreshApplicationActivity()
    {
        foreach (var row in Rows)
            if (row.Kind == AutomationRuleKind.Application && row.Automation is { } automation)
                row.IsActive = IsSelectedApplicationRunningAsIntended(automation);
        Raise(nameof(IsSelectedApplicationActive));
        Raise(nameof(ApplicationActiveBody));
        Raise(nameof(ShowApplicationRestoreCta));
        Raise(nameof(ShowApplicationRestoreConfirmation));
        Raise(nameof(ApplicationRestoreResumesText));
        // The restore command's availability depends on whether the rule is active, so it has to
        // be re-queried on each refresh.
        RestoreApplicationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Last indicator reported for each monitor. The key comparison ignores case, like the StableId
    /// comparisons elsewhere.
    /// </summary>
    private readonly Dictionary<string, ReleaseVisibilityOption> _scheduleIndicators = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null indicator removes the monitor's entry. The active state of the schedule rows is then
    /// recomputed from the remaining entries.
    /// </summary>
    internal void SetMonitorIndicator(string monitorId, ReleaseVisibilityOption? indicator)
    {
        if (indicator is null) _scheduleIndicators.Remove(monitorId);
        else _scheduleIndicators[monitorId] = indicator;
        RefreshScheduleActiveState();
    }

    /// <summary>
    /// The global row (no profile) is active when any stored indicator has IsOff() true. A monitor
    /// row is active when its own indicator exists and has IsOff() false. For example, with only
    /// monitor A stored and IsOff() true for it, the global row is active and A's row is not.
    /// </summary>
    private void RefreshScheduleActiveState()
    {
        foreach (var row in Rows.Where(row => row.Kind == AutomationRuleKind.Schedule))
        {
            row.IsActive = row.MonitorProfile is null
                ? _scheduleIndicators.Values.Any(indicator => indicator.IsOff())
                : _scheduleIndicators.TryGetValue(row.MonitorProfile.StableId, out var indicator) && !indicator.IsOff();
        }

        Raise(nameof(IsSelectedScheduleActive));
        Raise(nameof(ScheduleActiveBody));
    }

    /// <summary>
    /// Applies the same rule as RefreshScheduleActiveState and returns the indicator that makes the
    /// selected schedule row active, or null when it is not active.
    /// </summary>
    private ReleaseVisibilityOption? CurrentScheduleIndicator()
    {
        if (SelectedRow?.Kind != AutomationRuleKind.Schedule) return null;
        if (SelectedRow.MonitorProfile is { } monitor) return _scheduleIndicators.TryGetValue(monitor.StableId, out var own) && !own.IsOff() ? own : null;
        return _scheduleIndicators.Values.FirstOrDefault(indicator => indicator.IsOff());
    }

    /// <summary>
    /// Each tick only re-reads the application layer state; schedule activity changes through
    /// SetMonitorIndicator.
    /// </summary>
    private void OnRefreshTimerTick(object? sender, EventArgs e) => RefreshApplicationActivity();

    /// <summary>
    /// Picks the first row in Rows order whose automation uses the preset. Schedule and idle rows
    /// have no Automation and never match, and when nothing matches the selection is left as it
    /// was.
    /// </summary>
    public void SelectFirstReference(Guid presetId)
    {
        var row = Rows.FirstOrDefault(row => row.Automation?.PresetId == presetId);
        if (row is not null) SelectedRow = row;
    }

    /// <summary>
    /// Counts only rows that Rebuild created, so earlier duplicate singleton automations that
    /// AddEventRows skipped are not counted.
    /// </summary>
    public bool HasProjectedReference(Guid presetId) =>
        Rows.Any(row => row.Automation?.PresetId == presetId);

    /// <summary>
    /// Active state of the selected saved application rule, computed the same way as for the rows.
    /// </summary>
    public bool IsSelectedApplicationActive
    {
        get
        {
            // Drafts and rules of other kinds are never shown as active.
            if (IsDraft || SelectedRow?.Kind != AutomationRuleKind.Application || SelectedRow.Automation is not { } automation)
                return false;
            return IsSelectedApplicationRunningAsIntended(automation);
        }
    }

    /// <summary>
    /// Reads the IsActive value that RefreshScheduleActiveState last stored on the row.
    /// </summary>
    public bool IsSelectedScheduleActive =>
        !IsDraft && SelectedRow?.Kind == AutomationRuleKind.Schedule && SelectedRow.IsActive;

    /// <summary>
    /// Formats the brightness, the target name and the indicator's description into one sentence;
    /// empty when CurrentScheduleIndicator finds no indicator.
    /// </summary>
    public string ScheduleActiveBody
    {
        get
        {
            var indicator = CurrentScheduleIndicator();
            return indicator is null ? string.Empty
                : Localizer.TranslateFormat(Loc.Auto.AutomationsScheduleActiveBody, [Brightness, ScheduleTargetName, indicator.Description()]);
        }
    }

    /// <summary>
    /// Shown only while the selected rule is active and its preset still exists.
    /// </summary>
    public string ApplicationActiveBody =>
        IsSelectedApplicationActive && CurrentApplicationPreset is { } p
            ? Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationActiveBody, [ApplicationSubjectName, p.Name])
            : string.Empty;

    /// <summary>Offered only while the restorable line is on screen.</summary>
    public bool ShowApplicationRestoreCta => IsSelectedApplicationActive && CurrentApplicationClassification?.HasRestorable == true;

    /// <summary>The deactivated state of the rule just released.</summary>
    public bool ShowApplicationRestoreConfirmation =>
        !IsDraft && SelectedRow?.Kind == AutomationRuleKind.Application
        && SelectedRow.Automation?.Id is { } id && _clearingRestoredAutomationId == id
        && !IsSelectedApplicationActive;

    /// <summary>
    /// Text for the confirmation shown after a restore.
    /// </summary>
    public string ApplicationRestoreConfirmationBody => Localizer.Translate(Loc.Auto.AutomationsApplicationRestoreChoiceDeactivated);
    /// <summary>
    /// Formats the app's name into the note about the next launch.
    /// </summary>
    public string ApplicationRestoreResumesText => Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationRestoreResumesOnNextLaunch, [ApplicationSubjectName]);

    /// <summary>
    /// Shown when the preset's summary has assignments that can be restored.
    /// </summary>
    public bool ShowApplicationRestoreArrowLine => CurrentApplicationClassification?.HasRestorable == true;

    /// <summary>
    /// The mixed wording is used when the preset also has assignments that stay applied; otherwise
    /// the simple wording is used.
    /// </summary>
    public string ApplicationRestoreArrowLineText =>
        CurrentApplicationClassification is { HasRestorable: true } classification
            ? Localizer.Translate(classification.HasStayApplied ? Loc.Auto.AutomationsApplicationRestorableLineMixed : Loc.Auto.AutomationsApplicationRestorableLineSimple)
            : string.Empty;

    /// <summary>
    /// Shown when the preset's summary has assignments that stay applied.
    /// </summary>
    public bool ShowApplicationStayAppliedLine => CurrentApplicationClassification?.HasStayApplied == true;

    /// <summary>
    /// Uses the singular text when exactly one family key stays applied, otherwise the plural text,
    /// with the family labels joined by PresetSummarizer.
    /// </summary>
    public string ApplicationStayAppliedLineText =>
        CurrentApplicationClassification is not { HasStayApplied: true } classification
            ? string.Empty : Localizer.TranslateFormat(classification.StayAppliedFamilyKeys.Count == 1 ? Loc.Auto.AutomationsApplicationStayAppliedLineOne : Loc.Auto.AutomationsApplicationStayAppliedLine, [PresetSummarizer.JoinFamilyLabels(classification.StayAppliedFamilyKeys)]);

    /// <summary>
    /// Shown when the preset's summary reports ignored assignments.
    /// </summary>
    public bool ShowApplicationUnappliedWarning => CurrentApplicationClassification?.HasIgnored == true;

    /// <summary>
    /// Names the preset in the warning; empty when the warning is off or the preset cannot be
    /// found.
    /// </summary>
    public string ApplicationUnappliedWarningText =>
        ShowApplicationUnappliedWarning && CurrentApplicationPreset is { } preset
            ? Localizer.TranslateFormat(Loc.Auto.AutomationsApplicationNothingAppliesWarning, [preset.Name]) : string.Empty;

    /// <summary>
    /// Gives hint text for the event editor kinds only; schedule, idle, application and no kind
    /// give an empty string.
    /// </summary>
    public string EventExplanation => EditorKind switch
    {
        AutomationRuleKind.Battery => Localizer.Translate(Loc.Auto.HintBattery),
        AutomationRuleKind.AcPower => Localizer.Translate(Loc.Auto.HintAc),
        AutomationRuleKind.LowBattery => Localizer.Translate(Loc.Auto.HintLowBattery),
        AutomationRuleKind.SessionLock => Localizer.Translate(Loc.Auto.HintLock),
        AutomationRuleKind.SessionUnlock => Localizer.Translate(Loc.Auto.HintSessionUnlock),
        AutomationRuleKind.Resume => Localizer.Translate(Loc.Auto.HintResume),
        AutomationRuleKind.DisplaySet => Localizer.Translate(Loc.Auto.HintDisplaySet),
        _ => string.Empty
    };

    public PresetSelectionOption? SelectedPreset
    {
        get
        {
            // Looks up the option and not the preset, so a rule whose preset is not among the
            // options shows no selection.
            var id = IsDraft ? _selectedPresetId : SelectedRow?.Automation?.PresetId;
            return AvailablePresetOptions.FirstOrDefault(option => option.PresetId == id);
        }
        set
        {
            // An option without a preset id is ignored, so clearing the picker never unassigns a
            // preset.
            if (value?.PresetId is not { } id) return;
            if (IsDraft)
            {
                // In a draft the choice is only recorded, and RefreshDraftState lets the confirm
                // command re-check whether it can run.
                if (_selectedPresetId == id) return;
                _selectedPresetId = id;
                Raise(nameof(SelectedPreset));
                RefreshDraftState();
                return;
            }

            // For a saved rule, choosing the preset it already uses causes no rebuild; otherwise
            // the id is written and the rows are rebuilt, keeping this rule selected.
            if (SelectedRow?.Automation is not { } automation || automation.PresetId == id) return;
            automation.PresetId = id;
            MutateRows(SelectedRow.StableKey);
        }
    }

    public BatteryThresholdOption? SelectedLowBatteryThreshold
    {
        get
        {
            // A saved rule without a low-battery trigger falls back to 30, which is one of the
            // listed options.
            var percent = IsDraft
                ? _draftLowBatteryThreshold
                : (SelectedRow?.Automation?.Trigger as LowBatteryAutomationTrigger)?.ThresholdPercent ?? 30;
            // First throws when no option matches, so the percent must be one of
            // LowBatteryThresholdOptions.
            return LowBatteryThresholdOptions.First(option => option.Percent == percent);
        }
        set
        {
            // A null selection from the picker is ignored.
            if (value is null) return;
            if (IsDraft)
            {
                // Draft changes are only stored and raised; the settings are untouched until
                // ConfirmDraft.
                if (_draftLowBatteryThreshold == value.Percent) return;
                _draftLowBatteryThreshold = value.Percent;
                Raise(nameof(SelectedLowBatteryThreshold));
                return;
            }
            // Only a saved low-battery rule can take the threshold, and an unchanged value causes
            // no rebuild.
            if (SelectedRow?.Automation?.Trigger is not LowBatteryAutomationTrigger trigger
                || trigger.ThresholdPercent == value.Percent) return;
            // Written directly into the trigger object held by the settings.
            trigger.ThresholdPercent = value.Percent;
            MutateRows(SelectedRow.StableKey);
        }
    }

    /// <summary>
    /// Drafts read their own value and saved rules read the global idle timeout. The setter goes
    /// through IdleTimeoutText, so typing a value and setting a number share one validation and
    /// write path.
    /// </summary>
    public int IdleTimeoutMinutes
    {
        get => IsDraft ? _draftIdleTimeoutMinutes : _settings.IdleTimeoutMinutes;
        set => IdleTimeoutText = value.ToString(CultureInfo.CurrentCulture);
    }
    private string _idleTimeoutText = string.Empty;
    public string IdleTimeoutText
    {
        get => _idleTimeoutText;
        set
        {
            // The text is kept even when it is invalid, so the user's input stays in the box while
            // the error is shown.
            if (!Set(ref _idleTimeoutText, value)) return;
            Raise(nameof(IsIdleTimeoutValid));
            Raise(nameof(HasIdleTimeoutError));
            Raise(nameof(IdleTimeoutError));
            // Invalid text leaves the minutes as they were. For example, "0" parses but fails the
            // greater-than-zero rule, so the settings are not changed.
            if (!TryParseIdleTimeout(value, out var minutes))
            {
                RefreshDraftState();
                return;
            }

            // A valid value in a draft updates only the draft field.
            if (IsDraft)
            {
                if (_draftIdleTimeoutMinutes != minutes)
                {
                    _draftIdleTimeoutMinutes = minutes;
                    Raise(nameof(IdleTimeoutMinutes));
                }
                RefreshDraftState();
                return;
            }

            // A saved value is written only in the idle editor and only when it differs from the
            // stored one, which avoids a rebuild for no change.
            if (!IsIdleEditor || _settings.IdleTimeoutMinutes == minutes) return;
            _settings.IdleTimeoutMinutes = minutes;
            Raise(nameof(IdleTimeoutMinutes));
            MutateRows(SelectedRow?.StableKey);
        }
    }

    /// <summary>
    /// Same parse as the setter, so what the view reports always matches what would be accepted.
    /// </summary>
    public bool IsIdleTimeoutValid => TryParseIdleTimeout(IdleTimeoutText, out _);
    public bool HasIdleTimeoutError => !IsIdleTimeoutValid;
    /// <summary>
    /// The error text appears only while the text is invalid.
    /// </summary>
    public string IdleTimeoutError => IsIdleTimeoutValid ? string.Empty : Localizer.Translate(Loc.Auto.AutomationsIdlePositiveError);

    public uint Brightness
    {
        // A draft reads its own value. A saved schedule reads the monitor profile's brightness, or
        // the global one when the row has no profile. Idle reads the idle brightness, and every
        // other kind reads 0.
        get => IsDraft
            ? _draftBrightness
            : EditorKind switch
            {
                AutomationRuleKind.Schedule => SelectedRow?.MonitorProfile is { } profile
                    ? profile.ScheduledBrightness
                    : _settings.GlobalScheduledBrightness,
                AutomationRuleKind.Idle => _settings.IdleBrightness,
                _ => 0
            };
        set
        {
            // The value is a uint, so clamping only the upper bound keeps it within 0..100; for
            // example, 150 becomes 100.
            var clamped = Math.Min(value, 100);
            if (IsDraft)
            {
                if (_draftBrightness == clamped) return;
                _draftBrightness = clamped;
                Raise(nameof(Brightness));
                Raise(nameof(BrightnessValue));
                return;
            }

            // Writes to the idle setting, the monitor schedule or the global schedule depending on
            // the editor. For any other editor the setter returns without raising or rebuilding.
            if (IsIdleEditor) _settings.IdleBrightness = clamped;
            else if (IsScheduleEditor && SelectedRow?.MonitorProfile is { } profile)
                profile.ScheduledBrightness = clamped;
            else if (IsScheduleEditor) _settings.GlobalScheduledBrightness = clamped;
            else return;
            Raise(nameof(Brightness));
            Raise(nameof(BrightnessValue));
            MutateRows(SelectedRow?.StableKey);
        }
    }

    /// <summary>
    /// Double form of Brightness for a slider binding.
    /// </summary>
    public double BrightnessValue
    {
        get => Brightness;
        // Rounds and then clamps before the cast, so the cast cannot wrap. For example, 42.6
        // becomes 43, -5 becomes 0 and 250 becomes 100; Math.Round rounds halves to even, so 42.5
        // becomes 42.
        set => Brightness = (uint)Math.Clamp(Math.Round(value), 0, 100);
    }

    public bool IdleFullscreenIsActivity
    {
        // Drafts read their own flag and saved rules read the global idle setting.
        get => IsDraft ? _draftIdleFullscreenIsActivity : _settings.IdleFullscreenIsActivity;
        set
        {
            if (IsDraft)
            {
                if (_draftIdleFullscreenIsActivity == value) return;
                _draftIdleFullscreenIsActivity = value;
                Raise(nameof(IdleFullscreenIsActivity));
                return;
            }
            if (!IsIdleEditor || _settings.IdleFullscreenIsActivity == value) return;
            _settings.IdleFullscreenIsActivity = value;
            Raise(nameof(IdleFullscreenIsActivity));
            // The callback runs without a rebuild, because the idle row's text shows only the
            // timeout and brightness, not this flag.
            _settingsMutated();
        }
    }

    public bool IdleMediaIsActivity
    {
        // Drafts read their own flag and saved rules read the global idle setting.
        get => IsDraft ? _draftIdleMediaIsActivity : _settings.IdleMediaIsActivity;
        set
        {
            if (IsDraft)
            {
                if (_draftIdleMediaIsActivity == value) return;
                _draftIdleMediaIsActivity = value;
                Raise(nameof(IdleMediaIsActivity));
                return;
            }
            if (!IsIdleEditor || _settings.IdleMediaIsActivity == value) return;
            _settings.IdleMediaIsActivity = value;
            Raise(nameof(IdleMediaIsActivity));
            // The callback runs without a rebuild, for the same reason as
            // IdleFullscreenIsActivity.
            _settingsMutated();
        }
    }

    /// <summary>
    /// The order in the setter matters: the validation properties are raised, a valid saved value
    /// is written through ApplySchedule, and then the confirm command is re-queried for drafts.
    /// </summary>
    public string ScheduleStart
    {
        get => _scheduleStart;
        set { if (Set(ref _scheduleStart, value)) { Raise(nameof(ScheduleStartError)); Raise(nameof(IsScheduleStartValid)); ApplySchedule(true); RefreshDraftState(); } }
    }
    /// <summary>
    /// Same flow as ScheduleStart, for the end time.
    /// </summary>
    public string ScheduleEnd
    {
        get => _scheduleEnd;
        set { if (Set(ref _scheduleEnd, value)) { Raise(nameof(ScheduleEndError)); Raise(nameof(IsScheduleEndValid)); ApplySchedule(false); RefreshDraftState(); } }
    }
    /// <summary>
    /// Validity is an exact parse against TimeEditorViewModel.Format; ApplySchedule uses the same
    /// test before writing.
    /// </summary>
    public bool IsScheduleStartValid => TimeOnly.TryParseExact(ScheduleStart, TimeEditorViewModel.Format, out _);
    public bool IsScheduleEndValid => TimeOnly.TryParseExact(ScheduleEnd, TimeEditorViewModel.Format, out _);
    /// <summary>
    /// Text is shown only while the start time fails to parse.
    /// </summary>
    public string ScheduleStartError => IsScheduleStartValid ? string.Empty : Localizer.Translate(Loc.Auto.AutomationsTimeFormat);
    /// <summary>
    /// Text is shown only while the end time fails to parse.
    /// </summary>
    public string ScheduleEndError => IsScheduleEndValid ? string.Empty : Localizer.Translate(Loc.Auto.AutomationsTimeFormat);
    public bool HasScheduleStartError => !IsScheduleStartValid;
    public bool HasScheduleEndError => !IsScheduleEndValid;
    /// <summary>
    /// A draft is global when it has no monitor id; a saved schedule row is global when it has no
    /// profile.
    /// </summary>
    public bool IsGlobalSchedule => IsScheduleEditor && (IsDraft ? _scheduleMonitorId is null : SelectedRow?.MonitorProfile is null);
    public string ScheduleTargetName
    {
        get
        {
            // Saved rows name their monitor, or use the global label when they have no profile.
            if (!IsDraft) return SelectedRow?.MonitorProfile is { } profile
                ? MonitorDisplayName(profile)
                : Localizer.Translate(Loc.Auto.AutomationsScheduleGlobal);
            // In a draft, MonitorName gives the global label when the id is null or matches no
            // profile.
            return MonitorName(_scheduleMonitorId);
        }
    }

    /// <summary>
    /// The draft signature while drafting; otherwise the selected display-set rule's signature, or
    /// empty for other kinds.
    /// </summary>
    public string DisplaySetSignature => IsDraft ? _draftDisplaySetSignature : (SelectedRow?.Automation?.Trigger as DisplaySetAutomationTrigger)?.Signature ?? string.Empty;
    /// <summary>
    /// Whitespace counts as no signature, the same test CreateTriggerRow uses to flag a display-set
    /// rule as needing monitors.
    /// </summary>
    public bool HasDisplaySetSignature => !string.IsNullOrWhiteSpace(DisplaySetSignature);
    /// <summary>
    /// Names the monitors in the signature for the editor.
    /// </summary>
    public string DisplaySetNames => SignatureNames(DisplaySetSignature);
    /// <summary>
    /// Asks the user to select monitors until a signature exists.
    /// </summary>
    public string DisplaySetEditorSummary => HasDisplaySetSignature
        ? DisplaySetNames
        : Localizer.Translate(Loc.Auto.AutomationsDisplaySetSelectMonitors);
    /// <summary>
    /// Needs at least one detected monitor and no detection in progress; the captured signature is
    /// built from exactly the monitors detected at that moment.
    /// </summary>
    public bool CanCaptureDisplaySet => !_isDetecting() && _liveMonitors().Count > 0;
    /// <summary>
    /// Explains why capture is unavailable; empty when it is available.
    /// </summary>
    public string CaptureUnavailableReason => CanCaptureDisplaySet ? string.Empty : Localizer.Translate(Loc.Auto.AutomationsCaptureUnavailable);

    /// <summary>
    /// Rebuilds every row from the settings. A key passed in takes priority over the current
    /// selection's key.
    /// </summary>
    public void Rebuild(string? preferredKey = null)
    {
        // Rows are recreated, so the selection is carried over by its StableKey and not by
        // reference.
        var selectedKey = preferredKey ?? SelectedRow?.StableKey;
        Rows.Clear();
        AddEventRows();
        AddConditionRows();
        // New rows start inactive, so the schedule activity is recomputed from the stored
        // indicators.
        RefreshScheduleActiveState();
        // Assigning a new row object reloads the editor through the SelectedRow setter, and a key
        // that no longer exists leaves nothing selected. While drafting the selection is already
        // null, so the draft survives the rebuild.
        SelectedRow = selectedKey is null ? null : Rows.FirstOrDefault(row => row.StableKey == selectedKey);
        Raise(nameof(HasRows));
        Raise(nameof(IsEmpty));
        Raise(nameof(ShowSelectionHint));
    }

    internal void RebuildPreservingSelection()
    {
        // Rebuild leaves draft state untouched, so an open idle draft refreshes its targets
        // separately, taking in the new monitor data.
        var key = SelectedRow?.StableKey;
        Rebuild(key);
        if (IsDraft && _draftKind == AutomationRuleKind.Idle) RefreshIdleTargets(true, true);
        RaiseEditorValues();
    }

    /// <summary>
    /// Builds the kind choices for a new rule, each with its availability and a reason when
    /// unavailable. Event kinds are added through AddEvent; the other four kinds are worked out
    /// below.
    /// </summary>
    public IReadOnlyList<AutomationTypeOptionViewModel> CreateTypeOptions()
    {
        var options = new List<AutomationTypeOptionViewModel>();
        var hasPresets = _settings.Presets.Count > 0;
        AddEvent<BatteryAutomationTrigger>(options, AutomationRuleKind.Battery, Loc.Auto.KindBattery, Loc.Auto.HintBattery, hasPresets);
        AddEvent<AcPowerAutomationTrigger>(options, AutomationRuleKind.AcPower, Loc.Auto.KindAc, Loc.Auto.HintAc, hasPresets);
        AddEvent<LowBatteryAutomationTrigger>(options, AutomationRuleKind.LowBattery, Loc.Auto.KindLowBattery, Loc.Auto.HintLowBattery, hasPresets);
        AddEvent<SessionLockAutomationTrigger>(options, AutomationRuleKind.SessionLock, Loc.Auto.KindLock, Loc.Auto.HintLock, hasPresets);
        AddEvent<SessionUnlockAutomationTrigger>(options, AutomationRuleKind.SessionUnlock, Loc.Auto.KindSessionUnlock, Loc.Auto.HintSessionUnlock, hasPresets);
        AddEvent<ResumeAutomationTrigger>(options, AutomationRuleKind.Resume, Loc.Auto.KindResume, Loc.Auto.HintResume, hasPresets);
        // A display-set rule needs a preset that no display-set rule uses yet.
        var hasDisplaySetPreset = hasPresets && _settings.Presets.Any(IsSelectable);
        // The reason tells apart "every preset is already in use" and "no preset exists".
        var displaySetReason = hasDisplaySetPreset
            ? string.Empty
            : hasPresets
                ? Localizer.Translate(Loc.Auto.AutomationsAllConfigurationsInUse)
                : Localizer.Translate(Loc.Auto.AutomationsConfigurationNeeded);
        // NeedsPreset is set only when there are no presets at all; when presets exist but all are
        // in use, creating another preset is not what is offered.
        options.Add(CreateTypeOption(AutomationRuleKind.DisplaySet, Loc.Auto.KindDisplaySet, Loc.Auto.HintDisplaySet, hasDisplaySetPreset, displaySetReason, needsPreset: !hasDisplaySetPreset && !hasPresets));
        // A schedule is possible while the global schedule or at least one monitor schedule is
        // still off.
        var hasTargets = CreateScheduleTargets().Any(target => target.IsAvailable);
        options.Add(CreateTypeOption(AutomationRuleKind.Schedule, Loc.Auto.KindSchedule, Loc.Auto.HintSchedule, hasTargets,
            hasTargets ? string.Empty : Localizer.Translate(Loc.Auto.AutomationsAnyAvailableMonitor)));
        // Only one idle rule can exist, so the option is unavailable while idle dimming is on.
        options.Add(CreateTypeOption(AutomationRuleKind.Idle, Loc.Auto.KindIdle, Loc.Auto.HintIdle,
            !_settings.IdleDimmingEnabled, _settings.IdleDimmingEnabled ? Localizer.Translate(Loc.Auto.AutomationsScheduleUnavailableConnected) : string.Empty));
        // Application rules only need at least one preset.
        options.Add(CreateTypeOption(AutomationRuleKind.Application, Loc.Auto.KindApplication, Loc.Auto.HintApplication,
            hasPresets, hasPresets ? string.Empty : Localizer.Translate(Loc.Auto.AutomationsConfigurationNeeded), needsPreset: !hasPresets));
        return options;
    }

    public void FilterTypeOptions(IEnumerable<AutomationTypeOptionViewModel> options, string search)
    {
        // A null or blank search shows every option.
        _presetSearch = search?.Trim() ?? string.Empty;
        // An option stays visible when its name or its hint contains the text, ignoring case under
        // the current culture.
        foreach (var option in options)
            option.IsVisible = _presetSearch.Length == 0
                || option.Name.Contains(_presetSearch, StringComparison.CurrentCultureIgnoreCase)
                || option.Hint.Contains(_presetSearch, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The global target comes first, then one target per monitor profile. A target is unavailable
    /// while its schedule is already enabled.
    /// </summary>
    public IReadOnlyList<ScheduleTargetOption> CreateScheduleTargets() =>
    [
        new(null, Localizer.Translate(Loc.Auto.AutomationsScheduleGlobal), !_settings.GlobalScheduleEnabled, _settings.GlobalScheduleEnabled ? Localizer.Translate(Loc.Auto.AutomationsScheduleUnavailableConnected) : string.Empty),
        .. (_settings.Monitors ?? []).Select(CreateScheduleTarget)
    ];

    /// <summary>
    /// Opens a draft of the given kind. It returns silently when CanBeginDraft refuses, for example
    /// when a singleton event rule of that kind already exists.
    /// </summary>
    public void BeginDraft(AutomationRuleKind kind, string? scheduleMonitorId = null)
    {
        if (!CanBeginDraft(kind, scheduleMonitorId)) return;
        _draftKind = kind;
        // The draft fields are reset before the kind-specific seeding, so nothing carries over
        // from a previous draft.
        _scheduleMonitorId = scheduleMonitorId;
        _selectedPresetId = null;
        _draftLowBatteryThreshold = 30;
        _draftDisplaySetSignature = string.Empty;
        if (kind == AutomationRuleKind.Idle)
        {
            _draftIdleTimeoutMinutes = _settings.IdleTimeoutMinutes;
            // Written to the backing field so that the IdleTimeoutText setter's write path does
            // not run; RaiseEditorValues below notifies the view.
            _idleTimeoutText = _draftIdleTimeoutMinutes.ToString(CultureInfo.CurrentCulture);
            _draftBrightness = _settings.IdleBrightness;
            _draftIdleFullscreenIsActivity = _settings.IdleFullscreenIsActivity;
            _draftIdleMediaIsActivity = _settings.IdleMediaIsActivity;
        }
        else if (kind == AutomationRuleKind.Schedule)
        {
            // A schedule draft starts from the chosen monitor's values, or from the global ones
            // when there is no monitor or it cannot be found.
            var profile = FindProfile(scheduleMonitorId);
            _scheduleStart = profile?.ScheduleStart ?? _settings.GlobalScheduleStart;
            _scheduleEnd = profile?.ScheduleEnd ?? _settings.GlobalScheduleEnd;
            _draftBrightness = profile?.ScheduledBrightness ?? _settings.GlobalScheduledBrightness;
        }

        // Cleared before IsDraft is set, so the SelectedRow setter does not cancel the new draft
        // and loads no saved row.
        SelectedRow = null;
        IsDraft = true;
        // Runs after IsDraft is true, so EditorKind already returns the draft kind when the preset
        // options are filtered.
        PrepareAvailablePresetsForDraft();
        RefreshIdleTargets(true);
        RaiseEditorValues();
        RefreshDraftState();
    }

    /// <summary>
    /// Opens an application draft without the CanBeginDraft check. The trigger is held by
    /// reference, so scope edits change the caller's object until ConfirmDraft stores a copy.
    /// Duplicates are checked when the scope changes and again in ConfirmDraft.
    /// </summary>
    public void BeginApplicationDraft(ApplicationAutomationTrigger triggerDraft)
    {
        _draftKind = AutomationRuleKind.Application;
        _scheduleMonitorId = null;
        _selectedPresetId = null;
        _triggerDraft = triggerDraft;
        SelectedRow = null;
        IsDraft = true;
        PrepareAvailablePresetsForDraft();
        RaiseEditorValues();
        RefreshDraftState();
    }

    /// <summary>
    /// Matches on the automation id, and leaves the selection as it was when no row has it.
    /// </summary>
    public void SelectExistingApplicationRule(Guid automationId)
    {
        var row = Rows.FirstOrDefault(row => row.Automation?.Id == automationId);
        if (row is not null) SelectedRow = row;
    }
    /// <summary>
    /// Strict-duplicate test over all saved automations, optionally ignoring one rule's id.
    /// </summary>
    internal bool HasDuplicateApplicationTrigger(ApplicationAutomationTrigger trigger, Guid? ignoringId = null) =>
        ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, trigger, ignoringId);

    /// <summary>
    /// Returns the first saved rule in list order that is a strict duplicate of the trigger,
    /// skipping null entries and the ignored id; the result is used to point the user at the
    /// conflict.
    /// </summary>
    internal Automation? FindDuplicateAutomation(ApplicationAutomationTrigger trigger, Guid? ignoringId = null) =>
        (_settings.Automations ?? []).FirstOrDefault(automation => automation is not null
            && automation.Id != ignoringId
            && automation.Trigger is ApplicationAutomationTrigger selected
            && ApplicationAutomationMatcher.AreStrictDuplicates(selected, trigger));

    /// <summary>Replaces the selected saved rule's application identity with a newly picked one.</summary>
    public void ApplyRepickedApplication(ApplicationAutomationTrigger picked)
    {
        // Acts only on a saved application rule.
        if (SelectedRow?.Automation is not { } automation || automation.Trigger is not ApplicationAutomationTrigger current) return;
        // A duplicate records the conflict and leaves the rule unchanged.
        if (ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, picked, automation.Id))
        { SetApplicationEditConflict(FindDuplicateAutomation(picked, automation.Id)); return; }

        // The fields are copied into the trigger object already held by the settings, so the rule
        // keeps its id and its object identity.
        current.MatchMode = picked.MatchMode;
        current.ExecutableName = picked.ExecutableName;
        current.ExecutablePath = picked.ExecutablePath;
        current.DisplayName = picked.DisplayName;
        current.LastKnownPath = picked.LastKnownPath;
        // The new path's own presence, not the path that stranded the rule.
        _executableProbe.Remove(automation.Id);

        // The repick succeeded, so any earlier conflict notice is removed before the rows are
        // rebuilt.
        ClearApplicationEditConflict();
        MutateRows(SelectedRow.StableKey);
    }

    /// <summary>
    /// Switches the scope between the executable path and the executable name.
    /// </summary>
    private void SetApplicationMatchMode(ApplicationMatchMode mode)
    {
        // Choosing the current mode does nothing, and ThisPath is refused when no path is known.
        if (CurrentApplicationTrigger is not { } trigger || trigger.MatchMode == mode) return;
        if (mode == ApplicationMatchMode.ThisPath && string.IsNullOrEmpty(trigger.ExecutablePath)) return;

        // A draft changes the mode at once and then checks for a duplicate, so the conflict notice
        // shows while the draft is still open.
        if (IsDraft)
        {
            trigger.MatchMode = mode;
            PreflightApplicationDuplicate();
            RaiseApplicationChanges();
            RefreshDraftState();
            return;
        }

        if (SelectedRow?.Automation is not { } selected)
            return;

        // A saved rule is tested through a copy with the new mode, so a rejected change leaves the
        // settings untouched.
        var candidate = CreateMatchModeCopy(trigger, mode);
        if (ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, candidate, selected.Id))
        { SetApplicationEditConflict(FindDuplicateAutomation(candidate, selected.Id)); return; }

        ClearApplicationEditConflict();
        trigger.MatchMode = mode;
        MutateRows(SelectedRow.StableKey);
    }

    /// <summary>
    /// Sets or clears the conflict notice for the application draft without changing it.
    /// </summary>
    private void PreflightApplicationDuplicate()
    {
        var candidate = _triggerDraft;
        // With no draft trigger there is nothing to compare, so any old notice is cleared.
        if (candidate is null)
        {
            ClearApplicationEditConflict();
            return;
        }
        if (ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, candidate, null))
        {
            SetApplicationEditConflict(FindDuplicateAutomation(candidate, null));
            return;
        }
        ClearApplicationEditConflict();
    }

    /// <summary>
    /// Switches a stranded ThisPath rule to matching by name, after the same copy-and-check as
    /// SetApplicationMatchMode.
    /// </summary>
    private void FollowApplicationName()
    {
        if (!CanFollowApplicationName || SelectedRow?.Automation is not { } automation
            || automation.Trigger is not ApplicationAutomationTrigger trigger)
            return;

        var candidate = CreateMatchModeCopy(trigger, ApplicationMatchMode.ExecutableName);
        if (ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, candidate, automation.Id))
        { SetApplicationEditConflict(FindDuplicateAutomation(candidate, automation.Id)); return; }

        ClearApplicationEditConflict();
        // Only the mode changes; the path is kept, so ApplicationScopeSpecificAvailable still
        // allows switching back.
        trigger.MatchMode = ApplicationMatchMode.ExecutableName;
        MutateRows(SelectedRow.StableKey);
    }

    /// <summary>
    /// Builds a new trigger with the given mode and only these five fields copied. This keeps
    /// duplicate tests off the live object and keeps the draft object out of the settings.
    /// </summary>
    private static ApplicationAutomationTrigger CreateMatchModeCopy(ApplicationAutomationTrigger source, ApplicationMatchMode mode) =>
        new()
        {
            MatchMode = mode,
            ExecutableName = source.ExecutableName,
            ExecutablePath = source.ExecutablePath,
            DisplayName = source.DisplayName,
            LastKnownPath = source.LastKnownPath
        };

    /// <summary>
    /// Ends the active application layer for the selected rule.
    /// </summary>
    private async Task RestoreApplicationAsync()
    {
        // The guards are checked again because the command may run after the state has changed.
        if (!ShowApplicationRestoreCta || _applicationLayer is null || SelectedRow?.Automation is not { } deactivating) return;
        // The id is recorded only after deactivation completes; if DeactivateAsync throws, no
        // confirmation is shown.
        await _applicationLayer.DeactivateAsync();
        _clearingRestoredAutomationId = deactivating.Id;
        // Refreshes at once so the confirmation appears without waiting for the timer.
        RefreshApplicationActivity();
    }

    /// <summary>
    /// Stores the conflict, or null to clear it, and raises the related bindings and the view
    /// command together.
    /// </summary>
    private void SetApplicationEditConflict(Automation? conflict)
    {
        _applicationEditConflict = conflict;
        Raise(nameof(HasApplicationEditConflict));
        Raise(nameof(ApplicationEditConflictMessage));
        ViewApplicationEditConflictCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raises the same notifications with a null conflict.
    /// </summary>
    private void ClearApplicationEditConflict() => SetApplicationEditConflict(null);

    /// <summary>
    /// Takes the user to the rule that blocked the last change.
    /// </summary>
    private void ViewApplicationEditConflict()
    {
        if (_applicationEditConflict is null) return;
        var automation = _applicationEditConflict;
        var automationId = automation.Id;
        // An open draft is discarded first, because the SelectedRow setter cancels drafts anyway.
        if (IsDraft) CancelDraft();
        // Selecting the row goes through the SelectedRow setter, which also clears the conflict
        // notice.
        SelectExistingApplicationRule(automationId);
    }

    /// <summary>
    /// Sets or clears the preset of a singleton event rule through the last automation of that
    /// kind, the same one AddEventRows shows.
    /// </summary>
    public void SetLegacySingletonPreset(AutomationRuleKind kind, Guid? presetId)
    {
        _settings.Automations ??= [];
        var matches = _settings.Automations.Where(a => TriggerMatches(a.Trigger, kind)).ToArray();
        var row = matches.LastOrDefault();
        // Does nothing when the state asked for already holds: no rule and no preset, or the rule
        // already uses that preset.
        if (row is null ? presetId is null : row.PresetId == presetId) return;
        if (presetId is { } id)
        {
            if (row is null)
            {
                // CreateTrigger throws for schedule, idle and application kinds, so this path
                // accepts only kinds CreateTrigger can build.
                row = new Automation { Trigger = CreateTrigger(kind) };
                _settings.Automations.Add(row);
            }
            row.PresetId = id;
        }
        else if (row is not null)
        {
            // Clearing removes the rule only when it is the only one of its kind and, for low
            // battery, its threshold is the default 30. Otherwise the rule stays with no preset.
            // For example, a single low-battery rule at 20% keeps its threshold and loses only its
            // preset.
            if (matches.Length <= 1 && (row.Trigger is not LowBatteryAutomationTrigger lowBattery || lowBattery.ThresholdPercent == 30))
                _settings.Automations.Remove(row);
            else row.PresetId = null;
        }
        // No key is passed, so the rebuild keeps the current selection.
        MutateRows();
    }

    /// <summary>
    /// Sets the threshold of the singleton low-battery rule, again through the last matching
    /// automation.
    /// </summary>
    public void SetLowBatteryThreshold(int threshold)
    {
        threshold = AutomationSettings.NormalizeLowBatteryThreshold(threshold);
        _settings.Automations ??= [];
        var matches = _settings.Automations.Where(a => a.Trigger is LowBatteryAutomationTrigger).ToArray();
        var row = matches.LastOrDefault();
        // A missing rule counts as 30, so asking for 30 when there is no rule does nothing.
        if (((row?.Trigger as LowBatteryAutomationTrigger)?.ThresholdPercent ?? 30) == threshold) return;
        if (row is null)
        {
            // A new rule is created only when the threshold differs from the default 30.
            if (threshold == 30) return;
            _settings.Automations.Add(new Automation { Trigger = new LowBatteryAutomationTrigger { ThresholdPercent = threshold } });
        }
        else
        {
            ((LowBatteryAutomationTrigger)row.Trigger).ThresholdPercent = threshold;
            // A 30% child with no default assignment is the sentinel for following the Default target.
            if (threshold == 30 && row.PresetId is null && matches.Length == 1)
                _settings.Automations.Remove(row);
        }
        // Rebuilds while keeping the current selection, then notifies.
        MutateRows();
    }

    /// <summary>
    /// Adds event rows in the order the automations are stored.
    /// </summary>
    private void AddEventRows()
    {
        var triggers = _settings.Automations ?? [];
        // For each singleton trigger type, only the last automation in the list wins a row;
        // earlier duplicates are skipped.
        var winners = triggers.Where(a => a?.Trigger is not null && IsSingletonEventTrigger(a.Trigger))
            .GroupBy(a => a.Trigger!.GetType())
            .ToDictionary(g => g.Key, g => g.Last());
        foreach (var automation in triggers)
        {
            // Application rules belong to the condition group and are added in AddConditionRows.
            if (automation?.Trigger is null or ApplicationAutomationTrigger) continue;
            // Every singleton automation took part in building winners, so this lookup always
            // finds its type.
            if (IsSingletonEventTrigger(automation.Trigger) && !ReferenceEquals(winners[automation.Trigger.GetType()], automation)) continue;
            // Triggers whose type TriggerKind does not recognize get no row. Display-set rules are
            // not singletons, so each one gets its own row.
            if (TriggerKind(automation.Trigger) is { } kind) Rows.Add(CreateTriggerRow(automation, kind));
        }
    }

    /// <summary>
    /// Adds the condition rows in a fixed order: global schedule, monitor schedules, idle, then
    /// application rules.
    /// </summary>
    private void AddConditionRows()
    {
        // The global schedule row exists only while the global schedule is enabled.
        if (_settings.GlobalScheduleEnabled) Rows.Add(CreateMonitorScheduleRow(null));

        // Monitors without a DisplayOrder sort last, and ties are broken by StableId ignoring
        // case, so the order stays the same across rebuilds.
        foreach (var profile in (_settings.Monitors ?? [])
                 .Where(x => x.ScheduleEnabled)
                 .OrderBy(x => x.DisplayOrder ?? int.MaxValue)
                 .ThenBy(x => x.StableId, StringComparer.OrdinalIgnoreCase))
        {
            Rows.Add(CreateMonitorScheduleRow(profile));
        }

        // A single idle row with a fixed key, so an idle selection survives every rebuild.
        if (_settings.IdleDimmingEnabled) Rows.Add(new AutomationRowViewModel
        {
            StableKey = IdleRuleStableKey, Kind = AutomationRuleKind.Idle, Group = AutomationRuleGroup.Condition,
            GroupLabel = Localizer.Translate(Loc.Auto.AutomationsGroupCondition),
            Subject = Localizer.TranslateFormat(Loc.Auto.AutomationsIdleAfterMins, [_settings.IdleTimeoutMinutes]),
            Effect = Localizer.TranslateFormat(Loc.Auto.AutomationsSetBrightness, [_settings.IdleBrightness, Localizer.Translate(Loc.Auto.AutomationsScheduleGlobal)]),
            BehaviorSummary = Localizer.Translate(Loc.Auto.AutomationsAssignProfileInApp)
        });

        // Application rules keep their stored order.
        foreach (var automation in _settings.Automations ?? [])
        {
            if (automation?.Trigger is ApplicationAutomationTrigger) Rows.Add(CreateApplicationRuleRow(automation));
        }
    }

    /// <summary>
    /// Builds a row for an application rule. Problems are ranked: a preset problem from
    /// EffectOrWarning first, then a missing identity, then a stranded path.
    /// </summary>
    private AutomationRowViewModel CreateApplicationRuleRow(Automation automation)
    {
        var trigger = (ApplicationAutomationTrigger)automation.Trigger!;
        var preset = _settings.Presets.FirstOrDefault(preset => preset.Id == automation.PresetId);
        var name = string.IsNullOrWhiteSpace(trigger.DisplayName) ? trigger.ExecutableName : trigger.DisplayName;
        if (string.IsNullOrWhiteSpace(name)) name = Localizer.Translate(Loc.Auto.KindApplication);
        // Probing here fills the cache that ShowApplicationPathWarning reads later for the same
        // path.
        var strandedPath = trigger.MatchMode == ApplicationMatchMode.ThisPath
            && !string.IsNullOrEmpty(trigger.ExecutablePath)
            && !ExecutablePresentsNow(automation.Id, trigger.ExecutablePath);
        var (effect, isWarning, identityProblem, identityBody, identityRepair) = EffectOrWarning(automation.PresetId, preset);

        // Same completeness rule as CurrentApplicationIdentityIsComplete.
        var identityMissing = string.IsNullOrWhiteSpace(trigger.ExecutableName)
            || trigger.MatchMode == ApplicationMatchMode.ThisPath && string.IsNullOrWhiteSpace(trigger.ExecutablePath);
        var hasProblem = isWarning || identityMissing || strandedPath;
        var problemTitle = identityProblem;
        var problemBody = identityBody;
        var repairHint = identityRepair;
        // Identity texts replace the empty texts EffectOrWarning returns when the preset is fine.
        if (!isWarning && identityMissing)
        {
            problemTitle = Localizer.Translate(Loc.Auto.AutomationsProblemTitle);
            problemBody = Localizer.Translate(Loc.Auto.AutomationsApplicationIdentityMissingBody);
            repairHint = Localizer.Translate(Loc.Auto.AutomationsApplicationIdentityMissingRepairHint);
        }
        else if (!isWarning && strandedPath) problemTitle = Localizer.Translate(Loc.Auto.AutomationsApplicationStrandedPathTitle);
        // StableKey uses the automation id, so each application rule keeps its selection across
        // rebuilds.
        return new AutomationRowViewModel
        {
            StableKey = $"{ApplicationRuleStableKeyPrefix}{automation.Id}",
            Kind = AutomationRuleKind.Application,
            Group = AutomationRuleGroup.Condition,
            GroupLabel = Localizer.Translate(Loc.Auto.AutomationsGroupCondition),
            Subject = name,
            Effect = effect,
            BehaviorSummary = isWarning || identityMissing || preset is null ? string.Empty : SharedAssignmentSummary(preset),
            Annotation = ApplicationScopeDuplicateSiblingAdvisory(automation, trigger),
            WarningAnnotation = !isWarning && strandedPath ? Localizer.Translate(Loc.Auto.AutomationsApplicationStrandedPathTitle) : string.Empty,
            IsEffectWarning = isWarning,
            HasProblem = hasProblem,
            ProblemTitle = problemTitle,
            ProblemBody = problemBody,
            RepairHint = repairHint,
            IsActive = IsSelectedApplicationRunningAsIntended(automation),
            Automation = automation
        };
    }

    /// <summary>
    /// Builds an event row. The preset problem comes first, then a display set with no signature.
    /// </summary>
    private AutomationRowViewModel CreateTriggerRow(Automation automation, AutomationRuleKind kind)
    {
        var preset = _settings.Presets.FirstOrDefault(p => p.Id == automation.PresetId);
        var (effect, isWarning, problemTitle, problemBody, repairHint) = EffectOrWarning(automation.PresetId, preset);
        // A display set with a whitespace-only signature counts as having no monitors chosen.
        var displaySetMissingSignature = kind == AutomationRuleKind.DisplaySet
            && string.IsNullOrWhiteSpace((automation.Trigger as DisplaySetAutomationTrigger)?.Signature);
        var hasProblem = isWarning || displaySetMissingSignature;
        var problemTitleForIssue = problemTitle;
        var problemBodyForIssue = problemBody;
        var repairHintForIssue = repairHint;
        if (!isWarning && displaySetMissingSignature)
        {
            problemTitleForIssue = Localizer.Translate(Loc.Auto.AutomationsProblemTitle);
            problemBodyForIssue = Localizer.Translate(Loc.Auto.AutomationsDisplaySetNeedsMonitors);
            repairHintForIssue = Localizer.Translate(Loc.Auto.AutomationsDisplaySetRepairHint);
        }
        // Only display-set rows carry the missing-monitor and preset-conflict notes.
        var annotation = kind == AutomationRuleKind.DisplaySet ? DisplaySetTargetSummary(automation) : string.Empty;
        // Singleton kinds use "rule:{kind}", so their key stays the same even when a different
        // duplicate wins; display-set rows use the automation id with the same prefix as
        // application rows.
        return new AutomationRowViewModel
        {
            StableKey = IsSingletonEventTrigger(automation.Trigger)
                ? $"rule:{kind}"
                : $"{ApplicationRuleStableKeyPrefix}{automation.Id}",
            Kind = kind,
            Group = AutomationRuleGroup.Event,
            GroupLabel = Localizer.Translate(Loc.Auto.AutomationsGroupEvent),
            Subject = kind == AutomationRuleKind.DisplaySet ? SignatureNames((automation.Trigger as DisplaySetAutomationTrigger)?.Signature) : KindLabel(kind),
            Effect = effect,
            IsEffectWarning = isWarning,
            Annotation = annotation,
            HasProblem = hasProblem,
            ProblemTitle = problemTitleForIssue,
            ProblemBody = problemBodyForIssue,
            RepairHint = repairHintForIssue,
            Automation = automation
        };
    }

    /// <summary>
    /// Builds a schedule row; a null profile means the global schedule and its global values.
    /// </summary>
    private AutomationRowViewModel CreateMonitorScheduleRow(MonitorProfile? profile) => new()
    {
        StableKey = profile is null ? GlobalScheduleStableKey : $"{MonitorScheduleStableKeyPrefix}{profile.StableId}",
        Kind = AutomationRuleKind.Schedule,
        Group = AutomationRuleGroup.Condition,
        GroupLabel = Localizer.Translate(Loc.Auto.AutomationsGroupCondition),
        Subject = $"{profile?.ScheduleStart ?? _settings.GlobalScheduleStart}-{profile?.ScheduleEnd ?? _settings.GlobalScheduleEnd}",
        Effect = Localizer.TranslateFormat(Loc.Auto.AutomationsSetBrightness, [profile?.ScheduledBrightness ?? _settings.GlobalScheduledBrightness,
            profile is null ? Localizer.Translate(Loc.Auto.AutomationsScheduleGlobal) : MonitorDisplayName(profile)]),
        BehaviorSummary = Localizer.Translate(Loc.Auto.AutomationsAssignProfileInApp),
        Annotation = profile is not null && IsMonitorMissing(profile.StableId) ? Localizer.Translate(Loc.Auto.AutomationsDisplaySetMissingMonitor) : string.Empty,
        MonitorProfile = profile
    };

    /// <summary>
    /// Three outcomes: no preset assigned, a preset id that no longer resolves, or a valid preset
    /// named in the effect with empty problem texts.
    /// </summary>
    private (string Effect, bool IsWarning, string ProblemTitle, string ProblemBody, string RepairHint) EffectOrWarning(Guid? presetId, Preset? preset)
    {
        if (presetId is null) return (Localizer.Translate(Loc.Auto.AutomationsAssignmentSkip), true,
            Localizer.Translate(Loc.Auto.AutomationsProblemTitle), Localizer.Translate(Loc.Auto.AutomationsAssignmentSkipNoDefaultBody), Localizer.Translate(Loc.Auto.AutomationsAssignmentMissingRepairHint));
        if (preset is null) return (Localizer.Translate(Loc.Auto.AutomationsMissingConfiguration), true, Localizer.Translate(Loc.Auto.AutomationsMissingConfiguration), Localizer.Translate(Loc.Auto.AutomationsMissingConfigurationBody), Localizer.Translate(Loc.Auto.AutomationsMissingConfigurationRepairHint));
        return (Localizer.TranslateFormat(Loc.Auto.AutomationsUsesConfigured, [preset.Name]), false, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// The switch arms are checked in order, so the restorable-only case is caught before the
    /// general restorable arm. A preset with neither kind of assignment gives an empty summary.
    /// </summary>
    private static string SharedAssignmentSummary(Preset preset) =>
        PresetSummarizer.Summarize(preset.Assignments) switch
        {
            { HasRestorable: true, HasStayApplied: false } => Localizer.Translate(Loc.Auto.AutomationsAssignProfileInApp),
            { HasRestorable: true } => Localizer.Translate(Loc.Auto.AutomationsPartlyAppliedRestored),
            { HasStayApplied: true } => Localizer.Translate(Loc.Auto.AutomationsPartlyAppliedUnchanged),
            _ => string.Empty
        };

    /// <summary>
    /// Collects notes for a display-set rule and joins them with the separator.
    /// </summary>
    private string DisplaySetTargetSummary(Automation automation)
    {
        // A rule without a signature gets no notes; the empty-signature problem is reported
        // separately.
        if (automation.Trigger is not DisplaySetAutomationTrigger { Signature.Length: > 0 } trigger) return string.Empty;
        var notes = new List<string>();
        // Signature entries are split on '|', and any entry not among the detected monitors adds
        // the missing-monitor note.
        if (trigger.Signature.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(IsMonitorMissing))
            notes.Add(Localizer.Translate(Loc.Auto.AutomationsDisplaySetMissingMonitor));

        // Gathers the distinct existing presets of all display-set rules that share this exact
        // signature. Rules whose preset is gone are left out.
        var presets = (_settings.Automations ?? [])
            .Where(other => other.Trigger is DisplaySetAutomationTrigger otherTrigger && otherTrigger.Signature == trigger.Signature)
            .ToArray()
            .Select(other => _settings.Presets.FirstOrDefault(preset => preset.Id == other.PresetId))
            .Where(preset => preset is not null)
            .Select(preset => preset!)
            .GroupBy(preset => preset.Id)
            .Select(group => group.First())
            .ToArray();
        // Two or more presets for one signature add a conflict note naming the preset with the
        // lowest Order. For example, presets with Order 2 and Order 1 name the Order 1 preset.
        if (presets.Length >= 2)
        {
            var first = presets.OrderBy(preset => preset.Order).First();
            notes.Add(Localizer.TranslateFormat(Loc.Auto.AutomationsDisplaySetPresetConflict, [first.Name]));
        }
        return string.Join(Loc.Auto.AnnotationSeparator, notes);
    }

    /// <summary>
    /// A monitor counts as missing only when monitors are known, no detection is running and no
    /// detected id matches ignoring case. With no detected monitors, nothing is ever missing.
    /// </summary>
    private bool IsMonitorMissing(string monitorId)
    {
        var live = _liveMonitors();
        return live.Count > 0 && !_isDetecting()
            && !live.Any(monitor => string.Equals(monitor.Id, monitorId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Translates the title and hint keys into an option for the kind picker.
    /// </summary>
    private static AutomationTypeOptionViewModel CreateTypeOption(
        AutomationRuleKind kind, string titleKey, string hintKey,
        bool isAvailable, string unavailableReason, bool needsPreset = false) => new()
    {
        Kind = kind,
        Name = Localizer.Translate(titleKey),
        Hint = Localizer.Translate(hintKey),
        IsAvailable = isAvailable,
        UnavailableReason = unavailableReason,
        NeedsPreset = needsPreset
    };

    /// <summary>
    /// Loads the selected saved row into the editor state.
    /// </summary>
    private void LoadSelectedRow()
    {
        // Runs for every selection, so the preset filter for display sets keeps the selected
        // rule's own preset.
        PrepareAvailablePresetsForDraft();
        if (SelectedRow?.Kind == AutomationRuleKind.Schedule)
        {
            // Fields are written directly, bypassing the setters, so that loading does not write
            // the same values back and rebuild.
            _scheduleStart = SelectedRow.MonitorProfile?.ScheduleStart ?? _settings.GlobalScheduleStart;
            _scheduleEnd = SelectedRow.MonitorProfile?.ScheduleEnd ?? _settings.GlobalScheduleEnd;
        }
        if (SelectedRow?.Kind == AutomationRuleKind.Idle)
        {
            _idleTimeoutText = _settings.IdleTimeoutMinutes.ToString(CultureInfo.CurrentCulture);
        }
        // false marks these targets as saved, so their edits go straight to the settings.
        RefreshIdleTargets(false);
        RaiseEditorValues();
    }

    /// <summary>
    /// Fills the preset picker for the current editor, whether a draft or a saved rule, ordered by
    /// preset Order.
    /// </summary>
    private void PrepareAvailablePresetsForDraft()
    {
        AvailablePresetOptions.Clear();
        var kind = EditorKind;
        foreach (var preset in _settings.Presets.OrderBy(preset => preset.Order))
        {
            // For display sets, presets used by any display-set rule are hidden except the one the
            // selected rule uses. During a draft no row is selected, so every used preset is
            // hidden.
            if (kind == AutomationRuleKind.DisplaySet && UsedByDisplaySetRule(preset.Id)
                && preset.Id != SelectedRow?.Automation?.PresetId) continue;
            AvailablePresetOptions.Add(new PresetSelectionOption(preset.Id, preset.Name));
        }
        Raise(nameof(AvailablePresetOptions));
        Raise(nameof(SelectedPreset));
    }

    /// <summary>
    /// Rebuilds the idle monitor targets; kinds other than idle just clear them.
    /// </summary>
    private void RefreshIdleTargets(bool isDraft, bool reapply = false)
    {
        if (EditorKind != AutomationRuleKind.Idle)
        {
            if (IdleTargets.Count > 0) IdleTargets.Clear();
            return;
        }

        // Detected monitors, keyed by id ignoring case.
        var live = _liveMonitors().ToDictionary(monitor => monitor.Id, StringComparer.OrdinalIgnoreCase);
        // Existing target objects are reused by monitor id, so the view's bound items survive a
        // refresh.
        var existing = IdleTargets.ToDictionary(target => target.MonitorId, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<AutomationIdleTargetViewModel>(_settings.Monitors.Count);
        // The callback captures isDraft, so targets built for a draft never write to the settings
        // before ConfirmDraft. ConfirmDraft and CancelDraft clear IdleTargets, so draft targets
        // are not reused for a saved rule.
        Action changed = () => OnIdleTargetChanged(isDraft);
        foreach (var profile in _settings.Monitors.OrderBy(p => p.DisplayOrder ?? int.MaxValue))
        {
            live.TryGetValue(profile.StableId, out var monitor);
            // The missing note follows the same rule as IsMonitorMissing.
            var annotation = monitor is null && live.Count > 0 && !_isDetecting()
                ? Localizer.Translate(Loc.Auto.AutomationsDisplaySetMissingMonitor)
                : string.Empty;
            // A detected monitor supplies its current inputs; otherwise the profile's custom
            // inputs are used. Either way, an input is selected when the profile lists its code.
            IEnumerable<(byte Code, string Name, bool IsSelected)> inputs = monitor is not null
                ? monitor.Inputs.Select(input => (input.Code, input.Name, profile.IdleDimmingInputCodes.Contains(input.Code)))
                : profile.CustomInputs.Select(input => (input.Code, input.Name, profile.IdleDimmingInputCodes.Contains(input.Code)));

            if (!existing.TryGetValue(profile.StableId, out var target))
            {
                target = new AutomationIdleTargetViewModel(profile.StableId, monitor?.DisplayName ?? MonitorDisplayName(profile),
                    profile.IdleDimmingEnabled, annotation, changed);
                foreach (var (code, name, selected) in inputs)
                    target.Inputs.Add(new AutomationIdleInputViewModel(code, name, selected, changed));
            }
            else
            {
                // A reused target is updated in place; reapply is passed through to Apply
                // unchanged.
                target.Apply(monitor?.DisplayName ?? MonitorDisplayName(profile), annotation, profile.IdleDimmingEnabled, inputs, reapply);
            }
            ordered.Add(target);
        }

        var keep = ordered.ToHashSet();
        // Walks backwards so removing an item does not shift the indices still to be visited.
        for (var i = IdleTargets.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(IdleTargets[i])) IdleTargets.RemoveAt(i);
        }
        // Inserts or moves each target into position i, so Rows-style notifications stay small and
        // the final order equals ordered.
        for (var i = 0; i < ordered.Count; i++)
        {
            var target = ordered[i];
            var index = IdleTargets.IndexOf(target);
            if (index < 0) IdleTargets.Insert(i, target);
            else if (index != i) IdleTargets.Move(index, i);
        }
        Raise(nameof(IdleTargets));
    }

    /// <summary>
    /// Draft edits wait for ConfirmDraft; saved edits are written and reported at once without a
    /// rows rebuild.
    /// </summary>
    private void OnIdleTargetChanged(bool isDraft)
    {
        if (isDraft) return;
        ApplyIdleTargets();
        _settingsMutated();
    }

    /// <summary>
    /// Writes each idle target's enabled flag and selected input codes to its monitor profile.
    /// Targets whose profile no longer exists are skipped.
    /// </summary>
    private void ApplyIdleTargets()
    {
        var live = _liveMonitors().ToDictionary(monitor => monitor.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var target in IdleTargets)
        {
            var profile = FindProfile(target.MonitorId);
            if (profile is null) continue;
            var codes = target.Inputs.Where(input => input.IsSelected).Select(input => input.Code).ToList();
            profile.IdleDimmingEnabled = target.IsEnabled;
            profile.IdleDimmingInputCodes = codes;
            // A detected monitor's editor is updated too, so its own view matches without a
            // reload.
            if (live.TryGetValue(target.MonitorId, out var editor))
            {
                editor.IdleDimmingEnabled = target.IsEnabled;
                var allowed = codes.ToHashSet();
                foreach (var input in editor.Inputs)
                    input.IsIdleDimmingAllowed = allowed.Contains(input.Code);
            }
        }
    }

    /// <summary>
    /// Writes an edited schedule time to a saved rule.
    /// </summary>
    private void ApplySchedule(bool start)
    {
        // Drafts keep their times until ConfirmDraft, and other editors ignore schedule text.
        if (IsDraft || !IsScheduleEditor || SelectedRow is null) return;
        var value = start ? ScheduleStart : ScheduleEnd;
        // Invalid text is never written, so the stored time keeps its last valid value.
        if (!TimeOnly.TryParseExact(value, TimeEditorViewModel.Format, out _)) return;
        // A monitor row writes to its profile; the global row writes to the global settings.
        if (SelectedRow.MonitorProfile is { } profile)
        {
            if (start) profile.ScheduleStart = value; else profile.ScheduleEnd = value;
        }
        else if (start) _settings.GlobalScheduleStart = value;
        else _settings.GlobalScheduleEnd = value;
        MutateRows(SelectedRow.StableKey);
    }

    /// <summary>
    /// Records the set of currently detected monitors as a display-set signature.
    /// </summary>
    private void CaptureDisplaySet()
    {
        if (!CanCaptureDisplaySet) return;
        // The signature is computed from the detected monitor ids; SignatureNames and
        // DisplaySetTargetSummary later split it on '|'.
        var signature = TopologySignature.Compute(_liveMonitors().Select(monitor => monitor.Id));
        if (string.IsNullOrWhiteSpace(signature)) return;
        // A draft stores the signature and re-queries the confirm and clear commands.
        if (IsDraft)
        {
            _draftDisplaySetSignature = signature;
            Raise(nameof(DisplaySetSignature));
            Raise(nameof(HasDisplaySetSignature));
            Raise(nameof(DisplaySetNames));
            Raise(nameof(DisplaySetEditorSummary));
            RefreshDraftState();
            ClearDisplaySetCommand.RaiseCanExecuteChanged();
            return;
        }

        // A saved rule has its signature overwritten and is rebuilt with its selection kept.
        if (SelectedRow?.Automation?.Trigger is not DisplaySetAutomationTrigger trigger) return;
        trigger.Signature = signature;
        MutateRows(SelectedRow.StableKey);
    }

    /// <summary>
    /// Clearing applies to drafts only; the clear command's predicate also requires a draft.
    /// </summary>
    private void ClearDisplaySet()
    {
        if (!IsDraft) return;
        _draftDisplaySetSignature = string.Empty;
        Raise(nameof(DisplaySetSignature));
        Raise(nameof(HasDisplaySetSignature));
        Raise(nameof(DisplaySetNames));
        Raise(nameof(DisplaySetEditorSummary));
        RefreshDraftState();
        ClearDisplaySetCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Commits the draft. Each case may return early, and then the draft stays open with nothing
    /// written.
    /// </summary>
    private void ConfirmDraft()
    {
        if (!CanConfirmDraft || _draftKind is not { } kind) return;
        _settings.Automations ??= [];
        switch (kind)
        {
            case AutomationRuleKind.Battery:
            case AutomationRuleKind.AcPower:
            case AutomationRuleKind.LowBattery:
            case AutomationRuleKind.SessionLock:
            case AutomationRuleKind.SessionUnlock:
            case AutomationRuleKind.Resume:
                // Checked again here because the settings can change while the draft is open.
                if (_settings.Automations.Any(a => TriggerMatches(a.Trigger, kind))) return;
                var trigger = CreateTrigger(kind);
                // The draft threshold is applied only to low-battery triggers.
                if (trigger is LowBatteryAutomationTrigger lowBattery) lowBattery.ThresholdPercent = _draftLowBatteryThreshold;
                _settings.Automations.Add(new Automation { Trigger = trigger, PresetId = _selectedPresetId });
                break;
            case AutomationRuleKind.DisplaySet:
                // Needs a chosen preset that no display-set rule uses yet.
                if (_selectedPresetId is not { } displaySetPresetId || UsedByDisplaySetRule(displaySetPresetId)) return;
                _settings.Automations.Add(new Automation { Trigger = new DisplaySetAutomationTrigger { Signature = _draftDisplaySetSignature }, PresetId = displaySetPresetId });
                break;
            case AutomationRuleKind.Idle:
                _settings.IdleTimeoutMinutes = _draftIdleTimeoutMinutes;
                _settings.IdleBrightness = _draftBrightness;
                _settings.IdleFullscreenIsActivity = _draftIdleFullscreenIsActivity;
                _settings.IdleMediaIsActivity = _draftIdleMediaIsActivity;
                // Must run before IdleTargets is cleared, because it reads the targets to write
                // the monitor profiles.
                ApplyIdleTargets();
                IdleTargets.Clear();
                _settings.IdleDimmingEnabled = true;
                break;
            case AutomationRuleKind.Schedule:
                var existingMonitorProfile = FindProfile(_scheduleMonitorId);
                // A monitor id whose profile has since disappeared aborts the commit.
                if (_scheduleMonitorId is not null && existingMonitorProfile is null) return;
                if (existingMonitorProfile is null)
                {
                    // A global schedule that is already enabled, or a monitor schedule that is
                    // already enabled, is not overwritten.
                    if (_settings.GlobalScheduleEnabled) return;
                    _settings.GlobalScheduleStart = _scheduleStart; _settings.GlobalScheduleEnd = _scheduleEnd; _settings.GlobalScheduledBrightness = _draftBrightness; _settings.GlobalScheduleEnabled = true;
                }
                else
                {
                    if (existingMonitorProfile.ScheduleEnabled) return;
                    existingMonitorProfile.ScheduleStart = _scheduleStart;
                    existingMonitorProfile.ScheduleEnd = _scheduleEnd;
                    existingMonitorProfile.ScheduledBrightness = _draftBrightness;
                    existingMonitorProfile.ScheduleEnabled = true;
                }
                break;
            case AutomationRuleKind.Application:
                // Needs both an identity and a preset, and refuses a strict duplicate.
                if (_triggerDraft is null || _selectedPresetId is not { } applicationPresetId) return;
                if (ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, _triggerDraft, null)) return;
                // A copy is stored, so later edits to the draft object cannot reach the saved
                // rule.
                _settings.Automations.Add(new Automation { Trigger = CreateMatchModeCopy(_triggerDraft, _triggerDraft.MatchMode), PresetId = applicationPresetId });
                break;
        }
        // Schedule and idle rows have fixed keys. Other kinds pass null, and the last row of the
        // kind is selected after the rebuild: a new automation is appended last, and rows follow
        // the stored order.
        var nextKey = kind switch
        {
            AutomationRuleKind.Schedule => _scheduleMonitorId is null ? GlobalScheduleStableKey : MonitorScheduleStableKeyPrefix + _scheduleMonitorId,
            AutomationRuleKind.Idle => IdleRuleStableKey,
            _ => null
        };
        // Drafting ends before Rebuild, so the selection the rebuild makes loads the saved rule
        // into the editor.
        IsDraft = false;
        _draftKind = null;
        _triggerDraft = null;
        Rebuild(nextKey);
        if (nextKey is null) SelectedRow = Rows.LastOrDefault(row => row.Kind == kind);
        _settingsMutated();
    }

    /// <summary>
    /// Discards the draft without touching the settings.
    /// </summary>
    private void CancelDraft()
    {
        if (!IsDraft) return;
        IsDraft = false;
        _draftKind = null;
        _selectedPresetId = null;
        _draftDisplaySetSignature = string.Empty;
        _triggerDraft = null;
        // Draft idle targets are dropped, so nothing of them is written.
        IdleTargets.Clear();
        SelectedRow = null;
        RaiseEditorValues();
    }

    /// <summary>
    /// Deletes the selected rule after confirmation.
    /// </summary>
    private void DeleteSelected()
    {
        if (SelectedRow is null || IsDraft || !_confirmDelete(SelectedRow)) return;
        _settings.Automations ??= [];
        switch (SelectedRow.Kind)
        {
            case AutomationRuleKind.Battery:
            case AutomationRuleKind.AcPower:
            case AutomationRuleKind.LowBattery:
            case AutomationRuleKind.SessionLock:
            case AutomationRuleKind.SessionUnlock:
            case AutomationRuleKind.Resume:
                // Removes every automation of the kind, hidden duplicates included, so no older
                // one reappears after the rebuild.
                _settings.Automations.RemoveAll(a => TriggerMatches(a.Trigger, SelectedRow.Kind));
                break;
            case AutomationRuleKind.DisplaySet:
            case AutomationRuleKind.Application:
                // Display-set and application rows own one automation each; only that one is
                // removed, and its probe cache entry is dropped with it.
                if (SelectedRow.Automation is not null) _settings.Automations.Remove(SelectedRow.Automation);
                if (SelectedRow.Automation is not null) _executableProbe.Remove(SelectedRow.Automation.Id);
                break;
            case AutomationRuleKind.Idle:
                // Idle and schedule rules are only disabled, so their times and brightness remain
                // for BeginDraft to seed from later.
                _settings.IdleDimmingEnabled = false;
                break;
            case AutomationRuleKind.Schedule:
                if (SelectedRow.MonitorProfile is { } profile) profile.ScheduleEnabled = false;
                else _settings.GlobalScheduleEnabled = false;
                break;
        }
        // Cleared before the rebuild, so no row is selected afterwards.
        SelectedRow = null;
        MutateRows();
    }

    /// <summary>
    /// Builds the default delete confirmation.
    /// </summary>
    private bool ConfirmDeletion(AutomationRowViewModel row)
    {
        var body = Localizer.TranslateFormat(Loc.Auto.AutomationsDeleteBody, [row.Subject]);
        // The preset is named only when one is assigned and still exists.
        if (row.Automation?.PresetId is { } presetId && _settings.Presets.FirstOrDefault(p => p.Id == presetId) is { } preset)
            body = Localizer.TranslateFormat(Loc.Auto.AutomationsDeleteBodyWithPreset, [row.Subject, preset.Name]);
        // Schedule and idle deletions append the restore sentence.
        if (row.Kind is AutomationRuleKind.Schedule or AutomationRuleKind.Idle) body += " " + Localizer.Translate(Loc.Auto.AutomationsDeleteBodyRestore);
        return ConfirmDialogWindow.Ask(Localizer.Translate(Loc.Auto.AutomationsDeleteTitle), body, Localizer.Translate(Loc.Common.DeleteAction), Localizer.Translate(Loc.Common.Cancel), false);
    }

    /// <summary>
    /// Decides whether a draft of a kind may open, mirroring the availability in CreateTypeOptions.
    /// For a schedule with an unknown monitor id, FindProfile returns null, null == false is false,
    /// and the draft is refused.
    /// </summary>
    private bool CanBeginDraft(AutomationRuleKind kind, string? monitor) => kind switch
    {
        AutomationRuleKind.Battery or AutomationRuleKind.AcPower or AutomationRuleKind.LowBattery or AutomationRuleKind.SessionLock or AutomationRuleKind.SessionUnlock or AutomationRuleKind.Resume => _settings.Presets.Count > 0 && !(_settings.Automations ?? []).Any(a => TriggerMatches(a.Trigger, kind)),
        AutomationRuleKind.DisplaySet => _settings.Presets.Any(IsSelectable),
        AutomationRuleKind.Idle => !_settings.IdleDimmingEnabled,
        AutomationRuleKind.Schedule => monitor is null ? !_settings.GlobalScheduleEnabled : FindProfile(monitor)?.ScheduleEnabled == false,
        AutomationRuleKind.Application => _settings.Presets.Count > 0,
        _ => false
    };

    /// <summary>
    /// Rebuilds before invoking the callback, so whatever runs in the callback sees current rows.
    /// </summary>
    private void MutateRows(string? preferredKey = null)
    {
        Rebuild(preferredKey);
        _settingsMutated();
    }

    /// <summary>
    /// Raised after selection or draft-mode changes; every flag that depends on EditorKind or
    /// SelectedRow is included.
    /// </summary>
    private void RaiseAutomationChanges()
    {
        Raise(nameof(HasSelection));
        Raise(nameof(IsEmpty));
        Raise(nameof(IsExisting));
        Raise(nameof(EditorKind));
        Raise(nameof(EditorTitle));
        Raise(nameof(ShowSelectionHint));
        Raise(nameof(IsEventEditor));
        Raise(nameof(IsLowBatteryEditor));
        Raise(nameof(IsDisplaySetEditor));
        Raise(nameof(IsScheduleEditor));
        Raise(nameof(IsIdleEditor));
        Raise(nameof(IsApplicationEditor));
        Raise(nameof(ShowsSimplePresetPicker));
        Raise(nameof(PresetPickerLabel));
        Raise(nameof(HasProblem));
        Raise(nameof(ProblemTitle));
        Raise(nameof(ProblemBody));
        Raise(nameof(ProblemRepairHint));
        Raise(nameof(HasProblemRepairHint));
        Raise(nameof(ShowRuleEndRestoreAll));
        Raise(nameof(IsSelectedScheduleActive));
        Raise(nameof(ScheduleActiveBody));
        Raise(nameof(EventExplanation));
        Raise(nameof(HasScheduleStartError));
        Raise(nameof(HasScheduleEndError));
        DeleteRuleCommand?.RaiseCanExecuteChanged();
        CancelDraftCommand?.RaiseCanExecuteChanged();
        CaptureDisplaySetCommand?.RaiseCanExecuteChanged();
        ClearDisplaySetCommand?.RaiseCanExecuteChanged();
        RaiseApplicationChanges();
    }

    /// <summary>
    /// Raised after editor values were loaded directly into fields, which bypasses the setters' own
    /// notifications.
    /// </summary>
    private void RaiseEditorValues()
    {
        Raise(nameof(SelectedPreset));
        Raise(nameof(SelectedLowBatteryThreshold));
        Raise(nameof(IdleTimeoutMinutes));
        Raise(nameof(IdleTimeoutText));
        Raise(nameof(IsIdleTimeoutValid));
        Raise(nameof(HasIdleTimeoutError));
        Raise(nameof(IdleTimeoutError));
        Raise(nameof(Brightness));
        Raise(nameof(BrightnessValue));
        Raise(nameof(IdleFullscreenIsActivity));
        Raise(nameof(IdleMediaIsActivity));
        Raise(nameof(ScheduleStart));
        Raise(nameof(ScheduleEnd));
        Raise(nameof(ScheduleStartError));
        Raise(nameof(ScheduleEndError));
        Raise(nameof(IsScheduleStartValid));
        Raise(nameof(IsScheduleEndValid));
        Raise(nameof(IsGlobalSchedule));
        Raise(nameof(ScheduleTargetName));
        Raise(nameof(DisplaySetSignature));
        Raise(nameof(HasDisplaySetSignature));
        Raise(nameof(DisplaySetNames));
        Raise(nameof(DisplaySetEditorSummary));
        Raise(nameof(CanCaptureDisplaySet));
        Raise(nameof(CaptureUnavailableReason));
        RaiseApplicationChanges();
    }

    /// <summary>
    /// Every application-editor binding and application command depends on the current trigger,
    /// preset or layer state, so they are raised together.
    /// </summary>
    private void RaiseApplicationChanges()
    {
        Raise(nameof(ApplicationSubjectName));
        Raise(nameof(ApplicationScopeIsSpecific));
        Raise(nameof(ApplicationScopeIsGeneric));
        Raise(nameof(ApplicationScopeSpecificAvailable));
        Raise(nameof(ApplicationScopeGenericLabel));
        Raise(nameof(ApplicationScopePath));
        Raise(nameof(ShowApplicationPathWarning));
        Raise(nameof(ApplicationPathWarningBody));
        Raise(nameof(ApplicationPathWarningPathText));
        Raise(nameof(CanFollowApplicationName));
        Raise(nameof(FollowApplicationNameLabel));
        Raise(nameof(HasApplicationEditConflict));
        Raise(nameof(ApplicationEditConflictMessage));
        Raise(nameof(IsSelectedApplicationActive));
        Raise(nameof(ApplicationActiveBody));
        Raise(nameof(ShowApplicationRestoreCta));
        Raise(nameof(ShowApplicationRestoreConfirmation));
        Raise(nameof(ApplicationRestoreConfirmationBody));
        Raise(nameof(ApplicationRestoreResumesText));
        Raise(nameof(ShowApplicationRestoreArrowLine));
        Raise(nameof(ApplicationRestoreArrowLineText));
        Raise(nameof(ShowApplicationStayAppliedLine));
        Raise(nameof(ApplicationStayAppliedLineText));
        Raise(nameof(ShowApplicationUnappliedWarning));
        Raise(nameof(ApplicationUnappliedWarningText));
        FollowApplicationNameCommand?.RaiseCanExecuteChanged();
        RestoreApplicationCommand?.RaiseCanExecuteChanged();
        ViewApplicationEditConflictCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-queries the confirm button after any draft input changes.
    /// </summary>
    private void RefreshDraftState()
    {
        Raise(nameof(CanConfirmDraft));
        ConfirmDraftCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Accepts positive integers in the current culture; NumberStyles.Integer allows surrounding
    /// whitespace and a sign. For example, "15" gives 15, while "0", "-3" and "1.5" are rejected.
    /// </summary>
    private static bool TryParseIdleTimeout(string value, out int minutes) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out minutes) && minutes > 0;

    /// <summary>
    /// True when any display-set rule uses the preset; no two display-set rules are allowed to
    /// share one.
    /// </summary>
    private bool UsedByDisplaySetRule(Guid id) =>
        (_settings.Automations ?? []).Any(automation => automation.Trigger is DisplaySetAutomationTrigger && automation.PresetId == id);

    /// <summary>
    /// A monitor target is unavailable while that monitor's schedule is enabled.
    /// </summary>
    private ScheduleTargetOption CreateScheduleTarget(MonitorProfile profile) => new(
        profile.StableId, MonitorDisplayName(profile), !profile.ScheduleEnabled,
        profile.ScheduleEnabled ? Localizer.Translate(Loc.Auto.AutomationsScheduleUnavailableConnected) : string.Empty);

    /// <summary>
    /// These six kinds allow at most one visible rule each; DisplaySet and Application rules may
    /// have many.
    /// </summary>
    private static bool IsSingletonEventTrigger(AutomationTrigger? trigger) => trigger is BatteryAutomationTrigger
        or AcPowerAutomationTrigger
        or LowBatteryAutomationTrigger
        or SessionLockAutomationTrigger
        or SessionUnlockAutomationTrigger
        or ResumeAutomationTrigger;

    /// <summary>
    /// Unknown trigger types map to null and therefore match no kind.
    /// </summary>
    private static bool TriggerMatches(AutomationTrigger? trigger, AutomationRuleKind kind) => TriggerKind(trigger) == kind;

    /// <summary>
    /// Maps a trigger's runtime type to its kind; returns null for a null trigger or an unlisted
    /// type.
    /// </summary>
    private static AutomationRuleKind? TriggerKind(AutomationTrigger? trigger) => trigger switch
    {
        BatteryAutomationTrigger => AutomationRuleKind.Battery,
        AcPowerAutomationTrigger => AutomationRuleKind.AcPower,
        LowBatteryAutomationTrigger => AutomationRuleKind.LowBattery,
        SessionLockAutomationTrigger => AutomationRuleKind.SessionLock,
        SessionUnlockAutomationTrigger => AutomationRuleKind.SessionUnlock,
        ResumeAutomationTrigger => AutomationRuleKind.Resume,
        DisplaySetAutomationTrigger => AutomationRuleKind.DisplaySet,
        ApplicationAutomationTrigger => AutomationRuleKind.Application,
        _ => null
    };

    /// <summary>
    /// Only event kinds can be built; schedule, idle and application throw, so callers pass only
    /// the kinds listed.
    /// </summary>
    private static AutomationTrigger CreateTrigger(AutomationRuleKind kind) => kind switch
    {
        AutomationRuleKind.Battery => new BatteryAutomationTrigger(),
        AutomationRuleKind.AcPower => new AcPowerAutomationTrigger(),
        AutomationRuleKind.LowBattery => new LowBatteryAutomationTrigger(),
        AutomationRuleKind.SessionLock => new SessionLockAutomationTrigger(),
        AutomationRuleKind.SessionUnlock => new SessionUnlockAutomationTrigger(),
        AutomationRuleKind.Resume => new ResumeAutomationTrigger(),
        AutomationRuleKind.DisplaySet => new DisplaySetAutomationTrigger(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Application has no entry and falls through to the unknown label; EditorTitle uses
    /// ApplicationSubjectName for application drafts.
    /// </summary>
    private static string KindLabel(AutomationRuleKind kind) => Localizer.Translate(kind switch
    {
        AutomationRuleKind.Battery => Loc.Auto.KindBattery,
        AutomationRuleKind.AcPower => Loc.Auto.KindAc,
        AutomationRuleKind.LowBattery => Loc.Auto.KindLowBattery,
        AutomationRuleKind.SessionLock => Loc.Auto.KindLock,
        AutomationRuleKind.SessionUnlock => Loc.Auto.KindSessionUnlock,
        AutomationRuleKind.Resume => Loc.Auto.KindResume,
        AutomationRuleKind.DisplaySet => Loc.Auto.KindDisplaySet,
        AutomationRuleKind.Schedule => Loc.Auto.KindSchedule,
        AutomationRuleKind.Idle => Loc.Auto.KindIdle,
        _ => Loc.Auto.KindUnknown
    });

    /// <summary>
    /// A preset is selectable for a display set while no display-set rule uses it.
    /// </summary>
    private bool IsSelectable(Preset preset) => !UsedByDisplaySetRule(preset.Id);

    /// <summary>
    /// Only null falls through to the next name, so an empty CustomName is shown as it is.
    /// </summary>
    private static string MonitorDisplayName(MonitorProfile p) => p.CustomName ?? p.LastKnownFriendlyName ?? p.ProductCode ?? p.Manufacturer ?? Localizer.Translate(Loc.Monitors.MonitorNameDefaultBase);
    /// <summary>
    /// Finds a monitor profile by stable id, ignoring case; a null id gives null.
    /// </summary>
    private MonitorProfile? FindProfile(string? id) => id is null ? null : (_settings.Monitors ?? []).FirstOrDefault(p => string.Equals(p.StableId, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Gives the global label when the id is null or matches no profile.
    /// </summary>
    private string MonitorName(string? id)
    {
        var p = FindProfile(id); return p is null ? Localizer.Translate(Loc.Auto.AutomationsScheduleGlobal) : MonitorDisplayName(p);
    }
    /// <summary>
    /// Turns a signature into monitor names.
    /// </summary>
    private string SignatureNames(string? signature)
    {
        // An empty signature gives the kind label.
        if (string.IsNullOrWhiteSpace(signature)) return Localizer.Translate(Loc.Auto.KindDisplaySet);
        var profiles = (_settings.Monitors ?? []).ToDictionary(p => p.StableId, StringComparer.OrdinalIgnoreCase);
        // Ids with no profile get the default monitor name.
        string Name(string code) => profiles.TryGetValue(code, out var p) ? MonitorDisplayName(p) : Localizer.Translate(Loc.Monitors.MonitorNameDefaultBase);

        // For example, "A|B" with A named "Left" and B unknown gives "Left", the plus separator,
        // then the default name.
        var names = signature.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(Name);
        var summary = string.Join(Loc.Auto.AutomationsDisplaySetPlus, names);
        // A signature with no entries, such as "||", also falls back to the kind label.
        return string.IsNullOrWhiteSpace(summary) ? Localizer.Translate(Loc.Auto.KindDisplaySet) : summary;
    }
}
