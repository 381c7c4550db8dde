/*
 * Projects the shared AppSettings into a grouped list of automation rows and edits them: event
 * rules, the global and per-monitor schedules, idle dimming, and application rules. Edits to a
 * saved rule write straight into AppSettings. MutateSettingsAndRebuild then recreates every row,
 * reselects the row by its StableKey, and calls the settingsMutated callback so the host can
 * react. New rules are built in a separate draft mode: values sit in the _draft* fields and the
 * editor text fields until ConfirmDraft copies them into settings. Active state arrives two ways:
 * a one-second DispatcherTimer polls the layer controller for application rules, and
 * SetMonitorIndicator pushes indicators for schedule rows. Most bindable properties depend on
 * IsDraft, SelectedRow or EditorKind, so the Raise* helpers re-announce them in bulk after each
 * state change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Threading;
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.App.Views;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Strings = PrideRen.App.Localization.StringCatalog;

namespace PrideRen.App.ViewModels;

public sealed partial class AutomationsViewModel : ObservableObject
{
    /// <summary>
    /// The one source of truth for rules. Saved-rule edits mutate it in place, and Rebuild reads it
    /// back to recreate every row.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Supplies the monitors that are detected right now. The default returns an empty list, which
    /// makes CanCaptureDisplaySet false and keeps IsMonitorDisconnected false for every id.
    /// </summary>
    private readonly Func<IReadOnlyList<MonitorEditorViewModel>> _liveMonitors;
    /// <summary>
    /// While this reports true, capture is disabled and no monitor is flagged as disconnected. This
    /// keeps a scan that is still running from being read as a missing monitor.
    /// </summary>
    private readonly Func<bool> _isDetecting;
    /// <summary>
    /// Called after every change that is written to settings; the default does nothing. Draft-only
    /// edits never call it, except for solar location changes, which are global.
    /// </summary>
    private readonly Action _settingsMutated;
    /// <summary>
    /// Asked before a rule is removed, and a false answer cancels the deletion. The default shows
    /// the dialog built in AskDeletion.
    /// </summary>
    private readonly Func<AutomationRowViewModel, bool> _confirmDelete;
    /// <summary>
    /// Optional. When it is null, PathExistsOnDisk treats every path as existing, so no application
    /// rule ever shows the missing-path warning.
    /// </summary>
    private readonly IApplicationProcessProvider? _processProvider;
    /// <summary>
    /// Keyed by rule id, it remembers the last path checked and whether that path existed. A cached
    /// entry is reused only while the stored path equals the queried one, so a changed path forces
    /// a new check. RefreshExecutableChecks clears the whole cache; repicking or deleting a rule
    /// drops only that rule's entry.
    /// </summary>
    private readonly Dictionary<Guid, (string Path, bool Exists)> _applicationPathExistenceCache = [];
    /// <summary>
    /// Optional. When it is null, IsApplicationRuleActive is always false and the refresh timer
    /// never starts.
    /// </summary>
    private readonly IApplicationLayerController? _layerController;
    /// <summary>
    /// Non-null only while polling runs. StartActiveAutomationRefreshTimer checks it so that a
    /// second timer is never created.
    /// </summary>
    private DispatcherTimer? _activeRefreshTimer;
    /// <summary>
    /// The trigger being drafted, held as the same instance the caller passed in. Scope switches
    /// mutate it, and ConfirmDraft stores a copy of it.
    /// </summary>
    private ApplicationAutomationTrigger? _applicationDraftTrigger;
    /// <summary>
    /// Id of the rule whose layer was last deactivated through Restore.
    /// ShowApplicationRestoreConfirmation compares the selected rule against it.
    /// </summary>
    private Guid? _suppressedApplicationRestorationId;
    /// <summary>
    /// The existing rule that blocked the last application edit or draft; null means no conflict
    /// notice is shown.
    /// </summary>
    private Automation? _applicationEditConflict;
    private string _searchText = string.Empty;
    /// <summary>
    /// Null outside draft mode. EditorKind reads it while IsDraft is true, so every editor section
    /// follows the kind being drafted.
    /// </summary>
    private AutomationRuleKind? _draftKind;
    /// <summary>
    /// Null means the draft targets the all-monitors schedule; otherwise it holds a monitor stable
    /// id.
    /// </summary>
    private string? _draftScheduleMonitorId;
    private Guid? _draftPresetId;
    /// <summary>
    /// Must stay one of the LowBatteryThresholdOptions percents (10, 20, 30, 40 or 50).
    /// SelectedLowBatteryThreshold looks it up with First, which has no fallback.
    /// </summary>
    private int _draftLowBatteryThreshold = 30;
    private int _draftIdleTimeoutMinutes;
    /// <summary>
    /// The brightness preview for idle and schedule drafts. The Brightness setter keeps it within
    /// 0–100.
    /// </summary>
    private uint _draftPreviewBrightness;
    private bool _draftFullscreenIsActivity;
    private bool _draftMediaIsActivity;
    /// <summary>
    /// Raw editor text for the schedule times, shared by drafts and saved schedules. The text is
    /// kept even when it fails the FormatCode.TimeSeconds parse, so the error stays visible while
    /// the user types.
    /// </summary>
    private string _scheduleStart = string.Empty;
    private string _scheduleEnd = string.Empty;
    private bool _draftUseSolar;
    private int _draftStartOffsetMinutes;
    private int _draftEndOffsetMinutes;
    /// <summary>
    /// Coordinates are held as text so an invalid entry stays on screen. Settings change only when
    /// TryParseBoundedDouble accepts the text.
    /// </summary>
    private string _solarLatitudeText = string.Empty;
    private string _solarLongitudeText = string.Empty;
    private string _idleTimeoutText = string.Empty;
    /// <summary>
    /// Monitor stable ids joined by '|', produced by TopologySignature.Compute. Empty means nothing
    /// has been captured yet.
    /// </summary>
    private string _draftDisplaySetSignature = string.Empty;
    /// <summary>
    /// The latest indicator per monitor stable id, case-insensitive. ApplyIndicators and
    /// SelectedScheduleIndicator read it to mark schedule rows active.
    /// </summary>
    private readonly Dictionary<string, AutomationIndicator> _indicatorsByMonitorId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared and refilled by every Rebuild, so row instances never survive a rebuild. RowsView is
    /// a grouped view over the same collection.
    /// </summary>
    public ObservableCollection<AutomationRowViewModel> Rows { get; } = [];
    public ICollectionView RowsView { get; }
    public ObservableCollection<PresetSelectionOption> AvailablePresetOptions { get; } = [];
    public ObservableCollection<AutomationIdleTargetViewModel> IdleTargets { get; } = [];
    /// <summary>
    /// The only low-battery thresholds the editor offers. A stored threshold outside this list
    /// cannot be shown.
    /// </summary>
    public IReadOnlyList<BatteryThresholdOption> LowBatteryThresholdOptions { get; } =
    [
        new(10, Strings.AutomationsBatteryBelow10Label),
        new(20, Strings.AutomationsBatteryBelow20Label),
        new(30, Strings.AutomationsBatteryBelow30Label),
        new(40, Strings.AutomationsBatteryBelow40Label),
        new(50, Strings.AutomationsBatteryBelow50Label)
    ];
    public IReadOnlyList<SolarCityPreset> SolarCityOptions => SolarTimeCalculator.BuiltInCities;

    public RelayCommand ConfirmDraftCommand { get; }
    public RelayCommand CancelDraftCommand { get; }
    public RelayCommand DeleteRuleCommand { get; }
    public RelayCommand CaptureDisplaySetCommand { get; }
    public RelayCommand ClearDisplaySetCommand { get; }
    public RelayCommand FollowApplicationNameCommand { get; }
    public AsyncRelayCommand RestoreApplicationCommand { get; }
    public RelayCommand ViewApplicationEditConflictCommand { get; }
    internal IApplicationProcessProvider? ProcessProvider => _processProvider;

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
        // Each optional dependency gets a neutral default, so the class works without a host: no
        // live monitors, never detecting, no persistence callback.
        _liveMonitors = liveMonitors ?? (static () => Array.Empty<MonitorEditorViewModel>());
        _isDetecting = isDetecting ?? (static () => false);
        _settingsMutated = settingsMutated ?? (static () => { });
        _confirmDelete = confirmDelete ?? AskDeletion;
        _processProvider = applicationProcessProvider;
        _layerController = applicationLayerController;
        // The view groups rows by GroupLabel, so rows appear under the header strings set when
        // each row is built, not by Kind.
        RowsView = new ListCollectionView(Rows);
        RowsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AutomationRowViewModel.GroupLabel)));
        // Each command's CanExecute reads live state. Code that changes that state must call
        // RaiseCanExecuteChanged, as the Raise* helpers do.
        ConfirmDraftCommand = new RelayCommand(ConfirmDraft, () => CanConfirmDraft);
        CancelDraftCommand = new RelayCommand(CancelDraft, () => IsDraft);
        DeleteRuleCommand = new RelayCommand(DeleteSelectedRule, () => SelectedRow is not null && !IsDraft);
        CaptureDisplaySetCommand = new RelayCommand(CaptureDisplaySet, () => IsDisplaySetEditor && CanCaptureDisplaySet);
        ClearDisplaySetCommand = new RelayCommand(ClearDraftDisplaySet, () => IsDraft && IsDisplaySetEditor && HasDisplaySetSignature);
        FollowApplicationNameCommand = new RelayCommand(FollowApplicationNameChange, () => CanFollowApplicationName);
        RestoreApplicationCommand = new AsyncRelayCommand(RestoreApplicationAsync, () => ShowApplicationRestoreCta);
        ViewApplicationEditConflictCommand = new RelayCommand(ShowApplicationEditConflict, () => HasApplicationEditConflict);
        _scheduleStart = string.Empty;
        _scheduleEnd = string.Empty;
        // Coordinates are formatted with the invariant culture so the decimal point matches
        // TryParseBoundedDouble, which parses invariantly after turning commas into dots.
        _solarLatitudeText = _settings.SolarLatitude?.ToString(FormatCode.Double, CultureInfo.InvariantCulture) ?? string.Empty;
        _solarLongitudeText = _settings.SolarLongitude?.ToString(FormatCode.Double, CultureInfo.InvariantCulture) ?? string.Empty;
        // Fills Rows from settings. Nothing is selected yet, so no row is chosen.
        Rebuild();
    }

    /// <summary>
    /// Selecting a row while drafting throws the draft away first. A real change then clears any
    /// conflict notice, reloads the editor text from the row (unless a draft is open), and
    /// re-announces the editor properties.
    /// </summary>
    public AutomationRowViewModel? SelectedRow
    {
        get;
        set
        {
            // CancelDraft sets SelectedRow to null. That inner call only cancels for a non-null
            // value, so this does not recurse.
            if (value is not null && IsDraft)
            {
                CancelDraft();
            }

            // Set returns false when the same instance is selected again. Rebuild always creates
            // new row instances, so reselecting after a rebuild still counts as a change and
            // reloads the editor text.
            if (!Set(ref field, value))
            {
                return;
            }

            ClearApplicationEditConflict();
            // While drafting, the _draft* fields own the editor, so loading the selected row's
            // values would overwrite them.
            if (!IsDraft)
            {
                PopulateEditorFromSelectedRow();
            }
            RaiseEditorPropertiesChanged();
        }
    }

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// The empty-state placeholder hides during a draft, even when no rows exist.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && !IsDraft;
    public bool HasSelection => SelectedRow is not null || IsDraft;
    public bool ShowSelectionHint => HasRows && !HasSelection;

    /// <summary>
    /// Private setter: only BeginDraft, BeginApplicationDraft, ConfirmDraft and CancelDraft switch
    /// draft mode. Each switch re-announces every editor property.
    /// </summary>
    public bool IsDraft
    {
        get;
        private set
        {
            if (Set(ref field, value))
            {
                RaiseEditorPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// True only for a saved row being edited, never during a draft.
    /// </summary>
    public bool IsExisting => SelectedRow is not null && !IsDraft;
    /// <summary>
    /// Drives every Is*Editor flag. In draft it is the drafted kind; otherwise it is the selected
    /// row's kind, or null when nothing is selected.
    /// </summary>
    public AutomationRuleKind? EditorKind => IsDraft ? _draftKind : SelectedRow?.Kind;
    /// <summary>
    /// A draft with no kind shows the generic new-rule title. An application draft shows the
    /// application's name, and other drafts show their event title. Saved rows show their Subject
    /// text.
    /// </summary>
    public string EditorTitle => IsDraft
        ? _draftKind switch
        {
            null => Strings.AutomationsTypeNewName,
            AutomationRuleKind.Application => ApplicationSubjectName,
            { } kind => EventTitle(kind)
        }
        : SelectedRow?.Subject ?? string.Empty;
    /// <summary>
    /// DisplaySet counts as an event editor here, so it gets the simple preset picker.
    /// IsEventTrigger excludes it, because display-set rules are not collapsed to one row per type.
    /// </summary>
    public bool IsEventEditor => EditorKind is AutomationRuleKind.Battery or AutomationRuleKind.AcPower or AutomationRuleKind.LowBattery or AutomationRuleKind.SessionLock or AutomationRuleKind.SessionUnlock or AutomationRuleKind.Resume or AutomationRuleKind.DisplaySet;
    public bool IsLowBatteryEditor => EditorKind == AutomationRuleKind.LowBattery;
    public bool IsDisplaySetEditor => EditorKind == AutomationRuleKind.DisplaySet;
    public bool IsScheduleEditor => EditorKind == AutomationRuleKind.Schedule;
    public bool IsIdleEditor => EditorKind == AutomationRuleKind.Idle;
    /// <summary>A problem banner, except when the path warning already covers the selected rule.</summary>
    public bool HasProblem => !IsDraft && (SelectedRow?.HasProblem ?? false) && !ShowApplicationPathWarning;
    public string ProblemTitle => SelectedRow?.ProblemTitle ?? string.Empty;
    public string ProblemBody => SelectedRow?.ProblemBody ?? string.Empty;
    public string ProblemRepairHint => SelectedRow?.RepairHint ?? string.Empty;
    public bool HasProblemRepairHint => SelectedRow?.HasRepairHint ?? false;
    /// <summary>
    /// Only idle and schedule rules end by restoring everything, so only their editors show that
    /// note.
    /// </summary>
    public bool ShowRuleEndRestoreAll => IsIdleEditor || IsScheduleEditor;
    public bool IsApplicationEditor => EditorKind == AutomationRuleKind.Application;
    public bool ShowsSimplePresetPicker => IsEventEditor || IsApplicationEditor;
    /// <summary>
    /// Drafts always get the selected-preset label. A saved rule gets the no-preset label only when
    /// its PresetId points to a preset that no longer exists; a null PresetId still gets the
    /// selected-preset label.
    /// </summary>
    public string PresetPickerLabel
    {
        get
        {
            Guid? presetId = IsDraft ? null : SelectedRow?.Automation?.PresetId;
            return presetId is { } id && !_settings.Presets.Any(preset => preset.Id == id)
                ? Strings.AutomationsNoPresetLabel
                : Strings.AutomationsSelectedPresetLabel;
        }
    }

    /// <summary>The trigger being edited, draft or saved.</summary>
    private ApplicationAutomationTrigger? CurrentApplicationTrigger
        => IsDraft ? _applicationDraftTrigger : SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger;

    /// <summary>The preset an application rule runs (draft or saved); <see langword="null"/> when none
    /// is chosen or it has been deleted.</summary>
    private Preset? CurrentApplicationPreset
    {
        get
        {
            // Reads the draft's chosen preset or the saved rule's preset. An id whose preset was
            // deleted yields null, just like no id at all.
            Guid? presetId = IsDraft ? _draftPresetId : SelectedRow?.Automation?.PresetId;
            return presetId is null ? null : _settings.Presets.FirstOrDefault(preset => preset.Id == presetId.Value);
        }
    }

    /// <summary>A non-blank executable name, plus a path once the scope is Specific.</summary>
    private bool CurrentApplicationIdentityIsComplete
    {
        get
        {
            // A trigger with a blank executable name is incomplete. A Specific trigger also needs
            // a non-blank path; other match modes need only the name.
            var trigger = CurrentApplicationTrigger;
            return trigger is not null
                && !string.IsNullOrWhiteSpace(trigger.ExecutableName)
                && (trigger.MatchMode != ApplicationMatchMode.ExecutablePath
                    || !string.IsNullOrWhiteSpace(trigger.ExecutablePath));
        }
    }

    /// <summary>The preset's assignments summarized for display; <see langword="null"/> outside a
    /// complete application rule.</summary>
    private PresetAssignmentSummary.AssignmentSummary? CurrentApplicationClassification
        => IsApplicationEditor && CurrentApplicationIdentityIsComplete
            && CurrentApplicationPreset is { } preset
            ? PresetAssignmentSummary.Summarize(preset.Assignments)
            : null;

    /// <summary>
    /// Picks the display name, then the executable name, then the generic application label. For
    /// example, a trigger with DisplayName blank and ExecutableName "tool.exe" gives "tool.exe".
    /// </summary>
    public string ApplicationSubjectName
    {
        get
        {
            var trigger = CurrentApplicationTrigger;
            if (trigger is null)
            {
                return string.Empty;
            }
            var name = string.IsNullOrWhiteSpace(trigger.DisplayName) ? trigger.ExecutableName : trigger.DisplayName;
            return string.IsNullOrWhiteSpace(name) ? Strings.AutomationsTypeApplicationName : name;
        }
    }

    /// <summary>
    /// These two properties back a radio-button pair. Only an assignment of true acts; the false
    /// write from the other button being unchecked is ignored. SwitchApplicationMatchMode refuses
    /// Specific when the trigger has no path.
    /// </summary>
    public bool ApplicationScopeIsSpecific
    {
        get => CurrentApplicationTrigger?.MatchMode == ApplicationMatchMode.ExecutablePath;
        set { if (value) SwitchApplicationMatchMode(ApplicationMatchMode.ExecutablePath); }
    }

    /// <summary>
    /// Any mode other than Specific reads as generic, but choosing generic always sets
    /// ExecutableName. With no trigger, both radio properties read false.
    /// </summary>
    public bool ApplicationScopeIsGeneric
    {
        get
        {
            var trigger = CurrentApplicationTrigger;
            return trigger is not null && trigger.MatchMode != ApplicationMatchMode.ExecutablePath;
        }
        set { if (value) SwitchApplicationMatchMode(ApplicationMatchMode.ExecutableName); }
    }

    /// <summary>
    /// The path option is offered only when the trigger has a non-empty path to pin to.
    /// </summary>
    public bool ApplicationScopeSpecificAvailable => !string.IsNullOrEmpty(CurrentApplicationTrigger?.ExecutablePath);

    public string ApplicationScopeGenericLabel
        => string.Format(Strings.AutomationsScopeGenericLabelFormat, CurrentApplicationTrigger?.ExecutableName ?? string.Empty);

    /// <summary>
    /// Empty unless the scope is Specific, so name-matched rules show no path even when the trigger
    /// still carries one.
    /// </summary>
    public string ApplicationScopePath => ApplicationScopeIsSpecific
        ? CurrentApplicationTrigger?.ExecutablePath ?? string.Empty
        : string.Empty;

    /// <summary>A saved path-scoped application rule whose executable can no longer be found.</summary>
    public bool ShowApplicationPathWarning
    {
        // Drafts and non-application rows never warn. Only a saved rule matching on a Specific,
        // non-empty path is checked against the disk.
        get
        {
            if (IsDraft || SelectedRow?.Kind != AutomationRuleKind.Application)
            {
                return false;
            }

            var rule = SelectedRow.Automation;
            if (rule?.Trigger is not ApplicationAutomationTrigger { MatchMode: ApplicationMatchMode.ExecutablePath, ExecutablePath: { Length: > 0 } } trigger)
            {
                return false;
            }

            // Goes through the per-rule cache, so the existence check runs once for each rule and
            // path until RefreshExecutableChecks clears the cache or the rule is repicked.
            return !PathExistsOnDisk(rule.Id, trigger.ExecutablePath);
        }
    }

    /// <summary>
    /// Empty whenever the warning is hidden, so the banner text never outlives the warning.
    /// </summary>
    public string ApplicationPathWarningBody
        => ShowApplicationPathWarning
            ? string.Format(Strings.AutomationsApplicationPathWarningBodyFormat, ApplicationSubjectName)
            : string.Empty;
    public string ApplicationPathWarningPathText => (SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger)?.ExecutablePath ?? string.Empty;

    /// <summary>
    /// Offered only while the path warning shows and the rule still has an executable name to fall
    /// back on.
    /// </summary>
    public bool CanFollowApplicationName
        => ShowApplicationPathWarning
            && (SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger)?.ExecutableName is { Length: > 0 };

    public string FollowApplicationNameLabel
        => string.Format(Strings.AutomationsFollowApplicationNameLabelFormat, (SelectedRow?.Automation?.Trigger as ApplicationAutomationTrigger)?.ExecutableName ?? string.Empty);

    /// <summary>
    /// Set by ApplyApplicationEditConflict and cleared whenever the selection changes.
    /// </summary>
    public bool HasApplicationEditConflict => _applicationEditConflict is not null;

    public string ApplicationEditConflictMessage => HasApplicationEditConflict ? Strings.AutomationsApplicationEditConflictMessage : string.Empty;

    /// <summary>Notes another application rule for the same executable that matches the other way
    /// (by name versus by path).</summary>
    private string ApplicationRuleAnnotationSummary(Automation automation, ApplicationAutomationTrigger trigger)
    {
        // Names are compared after NormalizeExecutableName and case-insensitively. An empty
        // normalized name never produces an annotation.
        var executableKey = ApplicationAutomationMatcher.NormalizeExecutableName(trigger.ExecutableName);
        if (executableKey.Length == 0)
        {
            return string.Empty;
        }

        // The rule itself and null entries are excluded, and a null Automations list counts as
        // empty.
        var otherApplicationRules = (_settings.Automations ?? [])
            .Where(rule => rule is not null && rule.Id != automation.Id && rule.Trigger is ApplicationAutomationTrigger);
        // A Specific rule looks for a rule matching by name, and any other mode looks for a
        // Specific rule. For example, rule A matching "app.exe" by path and rule B matching
        // "APP.EXE" by name annotate each other.
        if (trigger.MatchMode == ApplicationMatchMode.ExecutablePath)
        {
            return otherApplicationRules.Any(rule => rule.Trigger is ApplicationAutomationTrigger { MatchMode: ApplicationMatchMode.ExecutableName } other
                    && string.Equals(ApplicationAutomationMatcher.NormalizeExecutableName(other.ExecutableName), executableKey, StringComparison.OrdinalIgnoreCase))
                ? string.Format(Strings.AutomationsApplicationAlsoMatchedByNameFormat, trigger.ExecutableName)
                : string.Empty;
        }

        return otherApplicationRules.Any(rule => rule.Trigger is ApplicationAutomationTrigger { MatchMode: ApplicationMatchMode.ExecutablePath } other
                && string.Equals(ApplicationAutomationMatcher.NormalizeExecutableName(other.ExecutableName), executableKey, StringComparison.OrdinalIgnoreCase))
            ? string.Format(Strings.AutomationsApplicationAlsoMatchedByPathFormat, trigger.ExecutableName)
            : string.Empty;
    }

    /// <summary>
    /// Returns the cached answer when the rule was last checked against the same path; otherwise it
    /// checks again and stores the result under the rule id.
    /// </summary>
    private bool PathExistsOnDisk(Guid automationId, string path)
    {
        if (_applicationPathExistenceCache.TryGetValue(automationId, out var cached) && cached.Path == path)
        {
            return cached.Exists;
        }

        bool exists;
        try
        {
            // With no provider every path counts as existing. With one, the path exists when
            // DescribeExecutable returns a non-null description.
            exists = _processProvider is null || _processProvider.DescribeExecutable(path) is not null;
        }
        catch
        {
            // Any exception counts as missing and is cached like a normal answer, so it sticks
            // until the cache is cleared.
            exists = false;
        }
        _applicationPathExistenceCache[automationId] = (path, exists);
        return exists;
    }

    /// <summary>
    /// Drafts and an empty selection have no stored enabled state to toggle.
    /// </summary>
    public bool CanToggleRuleEnabled => !IsDraft && SelectedRow is not null;

    /// <summary>
    /// The enabled state lives in three places: IsEnabled for rules backed by an Automation, a
    /// pause flag on the monitor profile or in global settings for schedules, and IdleDimmingPaused
    /// for idle dimming.
    /// </summary>
    public bool IsSelectedRuleEnabled
    {
        get
        {
            // Reports enabled when nothing is editable, so the toggle shows as on but
            // CanToggleRuleEnabled keeps it inactive.
            if (IsDraft || SelectedRow is null)
            {
                return true;
            }
            if (SelectedRow.Automation is { } rule)
            {
                return rule.IsEnabled;
            }
            // A monitor schedule reads its own SchedulePaused; the all-monitors schedule reads
            // GlobalSchedulePaused. Enabled is the inverse of paused.
            return SelectedRow.Kind switch
            {
                AutomationRuleKind.Schedule => SelectedRow.MonitorProfile is { } profile ? !profile.SchedulePaused : !_settings.GlobalSchedulePaused,
                AutomationRuleKind.Idle => !_settings.IdleDimmingPaused,
                _ => true
            };
        }
        set
        {
            // Writing the current value does nothing. This avoids a rebuild when a binding writes
            // back the same value.
            if (IsDraft || SelectedRow is null || IsSelectedRuleEnabled == value)
            {
                return;
            }
            if (SelectedRow.Automation is { } rule)
            {
                rule.IsEnabled = value;
            }
            else if (SelectedRow.Kind == AutomationRuleKind.Schedule)
            {
                if (SelectedRow.MonitorProfile is { } profile)
                {
                    profile.SchedulePaused = !value;
                }
                else
                {
                    _settings.GlobalSchedulePaused = !value;
                }
            }
            else if (SelectedRow.Kind == AutomationRuleKind.Idle)
            {
                _settings.IdleDimmingPaused = !value;
            }
            // The rows are recreated, so the selection is restored by StableKey. The rebuilt row
            // then shows the new paused state.
            MutateSettingsAndRebuild(SelectedRow.StableKey);
        }
    }

    /// <summary>
    /// Active needs all four conditions: the rule is enabled, the controller's active layer id
    /// equals the rule id, and the rule's preset still exists. For example, if the layer is active
    /// but the preset was deleted, the rule reads inactive.
    /// </summary>
    private bool IsApplicationRuleActive(Automation rule)
        => rule.IsEnabled
            && _layerController?.ActiveLayerId == rule.Id
            && rule.PresetId is { } presetId
            && _settings.Presets.Any(preset => preset.Id == presetId);

    public bool IsSelectedApplicationActive
        => !IsDraft
            && SelectedRow?.Kind == AutomationRuleKind.Application
            && SelectedRow.Automation is { } rule
            && IsApplicationRuleActive(rule);

    /// <summary>
    /// Reads the row's IsActive, which ApplyIndicators sets from the stored monitor indicators.
    /// </summary>
    public bool IsSelectedScheduleActive
        => !IsDraft && SelectedRow?.Kind == AutomationRuleKind.Schedule && SelectedRow.IsActive;

    /// <summary>
    /// Empty when the selected schedule has no current indicator. Otherwise the text combines the
    /// editor's Brightness, the target name and the indicator's end time.
    /// </summary>
    public string ScheduleActiveBody
    {
        get
        {
            var indicator = SelectedScheduleIndicator();
            return indicator is null
                ? string.Empty
                : string.Format(Strings.AutomationsScheduleActiveBodyFormat, Brightness, ScheduleTargetName, indicator.EndTime);
        }
    }

    public string ApplicationActiveBody
        => IsSelectedApplicationActive && CurrentApplicationPreset is { } preset
            ? string.Format(Strings.AutomationsApplicationActiveBodyFormat, ApplicationSubjectName, preset.Name)
            : string.Empty;

    /// <summary>
    /// Restore is offered only while the rule is active and its preset has restorable assignments.
    /// It also serves as RestoreApplicationCommand's CanExecute.
    /// </summary>
    public bool ShowApplicationRestoreCta
        => IsSelectedApplicationActive
            && CurrentApplicationClassification is { HasRestorable: true };

    /// <summary>Shows once Restore was used on the selected application rule and the rule is no
    /// longer active.</summary>
    public bool ShowApplicationRestoreConfirmation
        => !IsDraft
        && SelectedRow?.Kind == AutomationRuleKind.Application
        && SelectedRow.Automation?.Id is { } layerId
        && _suppressedApplicationRestorationId == layerId
        && !IsSelectedApplicationActive;

    public string ApplicationRestoreConfirmationBody => Strings.AutomationsApplicationRestoreConfirmationBody;

    /// <summary>
    /// Built from the subject name even when no restore happened; the confirmation banner decides
    /// whether it shows.
    /// </summary>
    public string ApplicationRestoreResumesText => string.Format(Strings.AutomationsApplicationRestoreResumesFormat, ApplicationSubjectName);

    /// <summary>
    /// The next four lines come from CurrentApplicationClassification, which is null unless an
    /// application rule has a complete identity and an existing preset. All of them stay hidden
    /// otherwise.
    /// </summary>
    public bool ShowApplicationRestoreArrowLine
        => CurrentApplicationClassification?.HasRestorable == true;

    /// <summary>
    /// The mixed wording is used when the preset has both restorable and stay-applied assignments.
    /// </summary>
    public string ApplicationRestoreArrowLineText
        => CurrentApplicationClassification is { HasRestorable: true } classification
            ? classification.HasStayApplied
                ? Strings.AutomationsApplicationRestoreArrowLineMixed
                : Strings.AutomationsApplicationRestoreArrowLine
            : string.Empty;

    public bool ShowApplicationStayAppliedLine
        => CurrentApplicationClassification?.HasStayApplied == true;

    /// <summary>
    /// The wording depends on how many family keys stay applied. One key uses the singular text;
    /// two or more use the plural text with the keys joined by PresetAssignmentSummary.FormatList.
    /// </summary>
    public string ApplicationStayAppliedLineText
        => CurrentApplicationClassification is { HasStayApplied: true } classification
            ? string.Format(
                classification.StayAppliedFamilyKeys.Count == 1
                    ? Strings.AutomationsApplicationStayAppliedLineSingular
                    : Strings.AutomationsApplicationStayAppliedLinePlural,
                PresetAssignmentSummary.FormatList(classification.StayAppliedFamilyKeys))
            : string.Empty;

    public bool ShowApplicationUnappliedWarning
        => CurrentApplicationClassification?.HasIgnored == true;

    /// <summary>
    /// Also needs the preset to exist, since its name goes into the warning.
    /// </summary>
    public string ApplicationUnappliedWarningText
        => ShowApplicationUnappliedWarning && CurrentApplicationPreset is { } preset
            ? string.Format(Strings.AutomationsApplicationUnappliedWarningFormat, preset.Name)
            : string.Empty;

    /// <summary>
    /// Only event kinds and DisplaySet have explanations; other editors get an empty string.
    /// </summary>
    public string EventExplanation => EditorKind switch
    {
        AutomationRuleKind.Battery => Strings.AutomationsTypeBatteryExplanation,
        AutomationRuleKind.AcPower => Strings.AutomationsTypeAcPowerExplanation,
        AutomationRuleKind.LowBattery => Strings.AutomationsTypeLowBatteryExplanation,
        AutomationRuleKind.SessionLock => Strings.AutomationsTypeLockExplanation,
        AutomationRuleKind.SessionUnlock => Strings.AutomationsTypeUnlockExplanation,
        AutomationRuleKind.Resume => Strings.AutomationsTypeWakeExplanation,
        AutomationRuleKind.DisplaySet => Strings.AutomationsTypeMonitorSetExplanation,
        _ => string.Empty
    };
    /// <summary>
    /// Finds the option whose id equals the draft's or the saved rule's preset id. A saved rule
    /// whose preset was deleted, or was filtered out by RebuildPresetOptions, finds no option and
    /// yields null.
    /// </summary>
    public PresetSelectionOption? SelectedPreset
    {
        get
        {
            var presetId = IsDraft ? _draftPresetId : SelectedRow?.Automation?.PresetId;
            return AvailablePresetOptions.FirstOrDefault(option => option.PresetId == presetId);
        }
        set
        {
            // A null option or one without an id is ignored, so the picker can never clear a
            // preset.
            if (value is not { PresetId: { } selectedPresetId })
            {
                return;
            }
            // Draft choices stay in _draftPresetId until ConfirmDraft. The CanConfirmDraft state
            // is re-announced because the choice changed.
            if (IsDraft)
            {
                if (_draftPresetId == selectedPresetId)
                {
                    return;
                }

                _draftPresetId = selectedPresetId;
                Raise(nameof(SelectedPreset));
                RaiseCanConfirmDraftChanged();
                return;
            }
            // Only rows backed by an Automation carry a preset, so schedule and idle rows ignore
            // the picker. Choosing the current preset does nothing.
            if (SelectedRow?.Automation is not { } automation || automation.PresetId == selectedPresetId)
            {
                return;
            }
            automation.PresetId = selectedPresetId;
            MutateSettingsAndRebuild(SelectedRow.StableKey);
        }
    }

    /// <summary>
    /// When the saved rule is not a low-battery trigger the value falls back to 30. The stored
    /// percent must be one of the option percents, since First has no fallback.
    /// </summary>
    public BatteryThresholdOption SelectedLowBatteryThreshold
    {
        get
        {
            var percent = IsDraft
                ? _draftLowBatteryThreshold
                : (SelectedRow?.Automation?.Trigger as LowBatteryAutomationTrigger)?.ThresholdPercent ?? 30;
            return LowBatteryThresholdOptions.First(option => option.Percent == percent);
        }
        set
        {
            if (value is null)
            {
                return;
            }
            if (IsDraft)
            {
                if (_draftLowBatteryThreshold == value.Percent)
                {
                    return;
                }
                _draftLowBatteryThreshold = value.Percent;
                Raise(nameof(SelectedLowBatteryThreshold));
                return;
            }
            // Edits the saved trigger's threshold in place; the same value or a non-low-battery
            // rule does nothing.
            if (SelectedRow?.Automation?.Trigger is not LowBatteryAutomationTrigger trigger || trigger.ThresholdPercent == value.Percent)
            {
                return;
            }
            trigger.ThresholdPercent = value.Percent;
            MutateSettingsAndRebuild(SelectedRow.StableKey);
        }
    }

    /// <summary>
    /// Setting the number goes through IdleTimeoutText, so parsing, validation and saving happen in
    /// one place.
    /// </summary>
    public int IdleTimeoutMinutes
    {
        get => IsDraft ? _draftIdleTimeoutMinutes : _settings.IdleTimeoutMinutes;
        set => IdleTimeoutText = value.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The text is always stored first, and the validation flags are re-announced so any error
    /// shows immediately.
    /// </summary>
    public string IdleTimeoutText
    {
        get => _idleTimeoutText;
        set
        {
            if (!Set(ref _idleTimeoutText, value))
            {
                return;
            }

            Raise(nameof(IsIdleTimeoutValid));
            Raise(nameof(HasIdleTimeoutError));
            Raise(nameof(IdleTimeoutError));
            // Text that is not a positive integer in the current culture is kept but not applied.
            // For example, "0" or "abc" shows the error and leaves settings and the draft
            // unchanged.
            if (!TryGetCompleteNumber(value, out var amount))
            {
                RaiseCanConfirmDraftChanged();
                return;
            }

            if (IsDraft)
            {
                if (_draftIdleTimeoutMinutes != amount)
                {
                    _draftIdleTimeoutMinutes = amount;
                    Raise(nameof(IdleTimeoutMinutes));
                }
                RaiseCanConfirmDraftChanged();
            }
            else if (IsIdleEditor && _settings.IdleTimeoutMinutes != amount)
            {
                _settings.IdleTimeoutMinutes = amount;
                Raise(nameof(IdleTimeoutMinutes));
                MutateSettingsAndRebuild();
            }
        }
    }

    /// <summary>
    /// A valid timeout is a positive integer parsed with the current culture.
    /// </summary>
    public bool IsIdleTimeoutValid => TryGetCompleteNumber(IdleTimeoutText, out _);
    public bool HasIdleTimeoutError => !IsIdleTimeoutValid;
    public string IdleTimeoutError => !IsIdleTimeoutValid ? Strings.AutomationsIdleTimeoutError : string.Empty;

    /// <summary>
    /// Drafts show the preview value. Schedules read the monitor's or the global brightness, idle
    /// reads IdleBrightness, and all other kinds read 0.
    /// </summary>
    public uint Brightness
    {
        get => IsDraft ? _draftPreviewBrightness : EditorKind switch
        {
            AutomationRuleKind.Schedule => SelectedRow?.MonitorProfile?.ScheduledBrightness ?? _settings.GlobalScheduledBrightness,
            AutomationRuleKind.Idle => _settings.IdleBrightness,
            _ => 0
        };
        set
        {
            // Caps values at 100. The type is uint, so nothing can go below 0; for example, 150
            // becomes 100.
            var bounded = (uint)Math.Min(value, 100);
            if (IsDraft)
            {
                if (_draftPreviewBrightness == bounded)
                {
                    return;
                }
                _draftPreviewBrightness = bounded;
                Raise(nameof(Brightness));
                Raise(nameof(BrightnessValue));
                return;
            }

            // Writes to the store the current editor owns: idle, a monitor schedule, or the
            // all-monitors schedule.
            if (IsIdleEditor)
            {
                _settings.IdleBrightness = bounded;
            }
            else if (IsScheduleEditor && SelectedRow?.MonitorProfile is { } profile)
            {
                profile.ScheduledBrightness = bounded;
            }
            else if (IsScheduleEditor)
            {
                _settings.GlobalScheduledBrightness = bounded;
            }
            else
            {
                // Event and application editors have no brightness, so nothing is stored or
                // announced.
                return;
            }

            Raise(nameof(Brightness));
            Raise(nameof(BrightnessValue));
            // Rebuilds because the row's effect text includes the brightness.
            MutateSettingsAndRebuild();
        }
    }

    /// <summary>
    /// Slider adapter. The value is rounded with the default to-even rule and then clamped, so 42.6
    /// becomes 43, 42.5 becomes 42, and -5 becomes 0.
    /// </summary>
    public double BrightnessValue
    {
        get => Brightness;
        set => Brightness = (uint)Math.Clamp(Math.Round(value), 0, 100);
    }

    public bool IdleFullscreenIsActivity
    {
        get => IsDraft ? _draftFullscreenIsActivity : _settings.IdleFullscreenIsActivity;
        set
        {
            if (IsDraft)
            {
                if (_draftFullscreenIsActivity == value)
                {
                    return;
                }
                _draftFullscreenIsActivity = value;
                Raise(nameof(IdleFullscreenIsActivity));
                return;
            }
            // Saved values change only while the idle row is selected.
            if (!IsIdleEditor || _settings.IdleFullscreenIsActivity == value)
            {
                return;
            }
            _settings.IdleFullscreenIsActivity = value;
            Raise(nameof(IdleFullscreenIsActivity));
            // Persists without a rebuild, since no row text depends on this flag.
            _settingsMutated();
        }
    }

    public bool IdleMediaIsActivity
    {
        get => IsDraft ? _draftMediaIsActivity : _settings.IdleMediaIsActivity;
        set
        {
            if (IsDraft)
            {
                if (_draftMediaIsActivity == value)
                {
                    return;
                }
                _draftMediaIsActivity = value;
                Raise(nameof(IdleMediaIsActivity));
                return;
            }
            if (!IsIdleEditor || _settings.IdleMediaIsActivity == value)
            {
                return;
            }
            _settings.IdleMediaIsActivity = value;
            Raise(nameof(IdleMediaIsActivity));
            _settingsMutated();
        }
    }

    public string ScheduleStart
    {
        get => _scheduleStart;
        set
        {
            if (!Set(ref _scheduleStart, value))
            {
                return;
            }
            // The error state is recomputed on every keystroke, so invalid text shows its error at
            // once.
            Raise(nameof(HasScheduleStartError));
            Raise(nameof(ScheduleStartError));
            // Saved only for a selected saved schedule with parsable text; drafts keep the text
            // until ConfirmDraft.
            ApplyScheduleTime(isStart: true);
            RaiseCanConfirmDraftChanged();
        }
    }

    public string ScheduleEnd
    {
        get => _scheduleEnd;
        set
        {
            if (!Set(ref _scheduleEnd, value))
            {
                return;
            }
            Raise(nameof(HasScheduleEndError));
            Raise(nameof(ScheduleEndError));
            ApplyScheduleTime(isStart: false);
            RaiseCanConfirmDraftChanged();
        }
    }

    /// <summary>
    /// Both times are checked against the exact FormatCode.TimeSeconds pattern. Anything else
    /// counts as an error.
    /// </summary>
    public bool IsScheduleStartValid => TimeOnly.TryParseExact(ScheduleStart, FormatCode.TimeSeconds, out _);
    public bool IsScheduleEndValid => TimeOnly.TryParseExact(ScheduleEnd, FormatCode.TimeSeconds, out _);
    public string ScheduleStartError => IsScheduleStartValid ? string.Empty : Strings.AutomationsScheduleTimeError;
    public string ScheduleEndError => IsScheduleEndValid ? string.Empty : Strings.AutomationsScheduleTimeError;
    public bool HasScheduleStartError => !IsScheduleStartValid;
    public bool HasScheduleEndError => !IsScheduleEndValid;

    public bool ScheduleUseSolar
    {
        // Drafts use their own flag. A monitor schedule reads its profile, and the all-monitors
        // schedule or any other row reads the global flag.
        get => IsDraft
            ? _draftUseSolar
            : SelectedRow?.MonitorProfile?.ScheduleUseSolar ?? _settings.GlobalScheduleUseSolar;
        set
        {
            // Compared against the current value first, so a repeated write neither re-announces
            // nor rebuilds.
            if (ScheduleUseSolar == value)
            {
                return;
            }
            if (IsDraft)
            {
                _draftUseSolar = value;
                RaiseScheduleSourcePropertiesChanged();
                RaiseCanConfirmDraftChanged();
                return;
            }
            // A saved row that is not a schedule has nowhere to store the choice.
            if (!IsScheduleEditor)
            {
                return;
            }
            if (SelectedRow?.MonitorProfile is { } profile)
            {
                profile.ScheduleUseSolar = value;
            }
            else
            {
                _settings.GlobalScheduleUseSolar = value;
            }
            RaiseScheduleSourcePropertiesChanged();
            // Rebuilds because the schedule row's subject switches between fixed times and the
            // resolved solar window.
            MutateSettingsAndRebuild();
        }
    }

    /// <summary>Bindable inverse of <see cref="ScheduleUseSolar"/>.</summary>
    public bool ScheduleUseFixed
    {
        get => !ScheduleUseSolar;
        // Writing false is ignored. Only ScheduleUseSolar can turn solar timing on; this setter
        // only turns it off.
        set { if (value) ScheduleUseSolar = false; }
    }

    public SolarCityPreset SelectedSolarCity
    {
        // The city is matched by SolarLocationName. Editing a coordinate by hand clears that name,
        // after which no city matches.
        get => SolarCityOptions.FirstOrDefault(IsSelectedSolarCity)!;
        set
        {
            if (value is null)
            {
                return;
            }
            // The solar location is global, so even a draft writes it straight into settings.
            // Every solar schedule row follows the new place.
            _settings.SolarLocationName = value.Name;
            _settings.SolarLatitude = value.Latitude;
            _settings.SolarLongitude = value.Longitude;
            // The coordinate text fields are rewritten in the invariant culture so they show the
            // city's values and parse back unchanged.
            _solarLatitudeText = value.Latitude.ToString(FormatCode.Double, CultureInfo.InvariantCulture);
            _solarLongitudeText = value.Longitude.ToString(FormatCode.Double, CultureInfo.InvariantCulture);
            RaiseScheduleSourcePropertiesChanged();
            RaiseCanConfirmDraftChanged();
            // A draft only persists, since no saved row changed shape. A saved edit rebuilds so
            // the rows show the new solar window.
            if (IsDraft)
            {
                _settingsMutated();
            }
            else
            {
                MutateSettingsAndRebuild();
            }
        }
    }

    public string SolarLatitudeText
    {
        get => _solarLatitudeText;
        set
        {
            if (!Set(ref _solarLatitudeText, value))
            {
                return;
            }
            // Accepts latitudes from -89.9 to 89.9; a comma counts as a decimal point. For
            // example, "45,5" stores 45.5, while "95" stays in the box and leaves settings
            // unchanged.
            if (TryParseBoundedDouble(value, -89.9, 89.9, out var latitude))
            {
                _settings.SolarLatitude = latitude;
                // Editing a coordinate by hand means the location no longer matches a named city.
                _settings.SolarLocationName = null;
                if (IsDraft)
                {
                    _settingsMutated();
                }
                else
                {
                    MutateSettingsAndRebuild();
                }
            }
            // Re-announced even when parsing fails, so the coordinate validity flag and the
            // preview follow the text.
            RaiseScheduleSourcePropertiesChanged();
            RaiseCanConfirmDraftChanged();
        }
    }

    public string SolarLongitudeText
    {
        get => _solarLongitudeText;
        set
        {
            if (!Set(ref _solarLongitudeText, value))
            {
                return;
            }
            // Accepts longitudes from -180 to 180 inclusive, parsed the same way as latitude.
            if (TryParseBoundedDouble(value, -180, 180, out var longitude))
            {
                _settings.SolarLongitude = longitude;
                _settings.SolarLocationName = null;
                if (IsDraft)
                {
                    _settingsMutated();
                }
                else
                {
                    MutateSettingsAndRebuild();
                }
            }
            RaiseScheduleSourcePropertiesChanged();
            RaiseCanConfirmDraftChanged();
        }
    }

    /// <summary>
    /// Offsets are read from the draft, the monitor profile or global settings, matching where
    /// ScheduleUseSolar reads its flag.
    /// </summary>
    public int ScheduleStartOffsetMinutes
    {
        get => IsDraft
            ? _draftStartOffsetMinutes
            : SelectedRow?.MonitorProfile?.ScheduleStartOffsetMinutes ?? _settings.GlobalScheduleStartOffsetMinutes;
        set
        {
            // Limits offsets to ±180 minutes; 200 becomes 180. The comparison with the current
            // value uses the clamped number, so 200 does nothing when 180 is already stored.
            var clamped = Math.Clamp(value, -180, 180);
            if (ScheduleStartOffsetMinutes == clamped)
            {
                return;
            }
            if (IsDraft)
            {
                _draftStartOffsetMinutes = clamped;
                RaiseScheduleSourcePropertiesChanged();
                return;
            }
            // Only a selected saved schedule can store an offset.
            if (!IsScheduleEditor)
            {
                return;
            }
            if (SelectedRow?.MonitorProfile is { } profile)
            {
                profile.ScheduleStartOffsetMinutes = clamped;
            }
            else
            {
                _settings.GlobalScheduleStartOffsetMinutes = clamped;
            }
            RaiseScheduleSourcePropertiesChanged();
            MutateSettingsAndRebuild();
        }
    }

    public int ScheduleEndOffsetMinutes
    {
        get => IsDraft
            ? _draftEndOffsetMinutes
            : SelectedRow?.MonitorProfile?.ScheduleEndOffsetMinutes ?? _settings.GlobalScheduleEndOffsetMinutes;
        set
        {
            var clamped = Math.Clamp(value, -180, 180);
            if (ScheduleEndOffsetMinutes == clamped)
            {
                return;
            }
            if (IsDraft)
            {
                _draftEndOffsetMinutes = clamped;
                RaiseScheduleSourcePropertiesChanged();
                return;
            }
            if (!IsScheduleEditor)
            {
                return;
            }
            if (SelectedRow?.MonitorProfile is { } profile)
            {
                profile.ScheduleEndOffsetMinutes = clamped;
            }
            else
            {
                _settings.GlobalScheduleEndOffsetMinutes = clamped;
            }
            RaiseScheduleSourcePropertiesChanged();
            MutateSettingsAndRebuild();
        }
    }

    /// <summary>
    /// Validity is judged on the stored coordinates, not the editor text, so an invalid entry that
    /// was never applied keeps the last valid result.
    /// </summary>
    public bool HasValidSolarCoordinates => SolarTimeCalculator.AreValidCoordinates(
        _settings.SolarLatitude, _settings.SolarLongitude);

    /// <summary>Today's resolved night window, or a fallback text when it cannot be resolved.</summary>
    public string SolarTodayPreview
    {
        get
        {
            // Resolves today's local date in the local time zone with the offsets the editor
            // shows, so draft offsets preview before they are saved.
            var window = SolarTimeCalculator.ResolveNightWindow(
                DateOnly.FromDateTime(DateTime.Now),
                _settings.SolarLatitude,
                _settings.SolarLongitude,
                TimeZoneInfo.Local,
                ScheduleStartOffsetMinutes,
                ScheduleEndOffsetMinutes);
            // A null window, for example when no coordinates are set, shows the unavailable text
            // instead of times.
            return window is { } resolved
                ? string.Format(Strings.AutomationsSolarTodayFormat, resolved.Item1, resolved.Item2)
                : Strings.AutomationsSolarTodayUnavailable;
        }
    }
    /// <summary>
    /// Drafts check the target id; saved rows check whether the row has a monitor profile.
    /// </summary>
    public bool IsGlobalSchedule => IsScheduleEditor && (IsDraft ? _draftScheduleMonitorId is null : SelectedRow?.MonitorProfile is null);
    /// <summary>
    /// In a draft, an unknown monitor id falls back to the all-monitors label through MonitorName.
    /// </summary>
    public string ScheduleTargetName => IsDraft ? MonitorName(_draftScheduleMonitorId) : SelectedRow?.MonitorProfile is { } selectedProfile ? MonitorName(selectedProfile) : Strings.AutomationsAllMonitorsLabel;
    /// <summary>
    /// Drafts show the captured text; saved rules read their display-set trigger, and any other
    /// rule reads as empty.
    /// </summary>
    public string DisplaySetSignature => IsDraft ? _draftDisplaySetSignature : (SelectedRow?.Automation?.Trigger as DisplaySetAutomationTrigger)?.Signature ?? string.Empty;
    public bool HasDisplaySetSignature => !string.IsNullOrWhiteSpace(DisplaySetSignature);
    public string DisplaySetNames => DisplaySignatureText(DisplaySetSignature);
    public string DisplaySetEditorSummary => HasDisplaySetSignature ? DisplaySetNames : Strings.AutomationsSetMonitorsCaptureRequired;
    /// <summary>
    /// Capture needs detection to be idle and at least one monitor detected.
    /// </summary>
    public bool CanCaptureDisplaySet => !_isDetecting() && _liveMonitors().Count > 0;
    public string CaptureUnavailableReason => CanCaptureDisplaySet ? string.Empty : Strings.AutomationsDisplaySetCaptureUnavailableReason;

    /// <summary>
    /// Rows are always rebuilt in the same order: one row per event kind and each display-set rule,
    /// the schedules, idle dimming, then application rules.
    /// </summary>
    public void Rebuild(string? preferredKey = null)
    {
        // An explicit key wins over the current selection. During a draft SelectedRow is null, so
        // a rebuild without a key leaves the draft open.
        var key = preferredKey ?? SelectedRow?.StableKey;
        Rows.Clear();
        AddAutomationRows();
        AddMonitorRows();
        // Indicators are applied after all rows exist, because they set IsActive on the new
        // schedule row instances.
        ApplyIndicators();
        // Assigning the new instance goes through the SelectedRow setter, which reloads the
        // editor. A key that no longer matches any row clears the selection, and a matching key
        // given during a draft cancels the draft.
        SelectedRow = key is null ? null : Rows.FirstOrDefault(row => row.StableKey == key);
        Raise(nameof(HasRows));
        Raise(nameof(IsEmpty));
        Raise(nameof(ShowSelectionHint));
    }

    /// <summary>
    /// Rebuilds while keeping the selection, for example after monitors change. An idle draft also
    /// reloads its monitor targets so new or removed monitors appear.
    /// </summary>
    internal void RefreshRows()
    {
        var key = SelectedRow?.StableKey;
        Rebuild(key);
        if (IsDraft && _draftKind == AutomationRuleKind.Idle)
        {
            PopulateIdleTargets(isDraft: true, forceReload: true);
        }
        RaiseDraftPropertiesChanged();
    }

    /// <summary>Drops a removed monitor from an open display-set draft's captured signature.</summary>
    internal bool RemoveDisplaySetSignature(string monitorStableId)
    {
        // Acts only on an open display-set draft whose signature contains the id, compared
        // case-insensitively across the '|'-separated parts.
        if (!IsDraft || _draftKind != AutomationRuleKind.DisplaySet
            || !_draftDisplaySetSignature.Split('|').Any(id => string.Equals(id, monitorStableId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The whole signature is dropped, not just that id, so the draft needs a fresh capture
        // before it can be confirmed.
        _draftDisplaySetSignature = string.Empty;
        Raise(nameof(DisplaySetSignature));
        Raise(nameof(HasDisplaySetSignature));
        Raise(nameof(DisplaySetNames));
        Raise(nameof(DisplaySetEditorSummary));
        RaiseCanConfirmDraftChanged();
        ClearDisplaySetCommand.RaiseCanExecuteChanged();
        return true;
    }

    /// <summary>
    /// Builds the list of rule kinds to create, each with its availability and a reason when
    /// unavailable. The availability rules match IsCreatableType.
    /// </summary>
    public IReadOnlyList<AutomationTypeOptionViewModel> CreateTypeOptions()
    {
        var options = new List<AutomationTypeOptionViewModel>();
        var hasPresets = _settings.Presets.Count > 0;

        // Idle dimming exists at most once, so it is offered only while disabled.
        options.Add(Option(AutomationRuleKind.Idle, Strings.AutomationsTypeIdleName, Strings.AutomationsIdleHint, !_settings.IdleDimmingEnabled, _settings.IdleDimmingEnabled ? Strings.AutomationsTypeAlreadyAdded : string.Empty));
        AddEventOption<BatteryAutomationTrigger>(options, AutomationRuleKind.Battery, Strings.AutomationsTypeBatteryName, Strings.AutomationsTypeBatteryExplanation, hasPresets);
        AddEventOption<AcPowerAutomationTrigger>(options, AutomationRuleKind.AcPower, Strings.AutomationsTypeAcPowerName, Strings.AutomationsTypeAcPowerExplanation, hasPresets);
        AddEventOption<LowBatteryAutomationTrigger>(options, AutomationRuleKind.LowBattery, Strings.AutomationsTypeLowBatteryName, Strings.AutomationsTypeLowBatteryExplanation, hasPresets);
        AddEventOption<SessionLockAutomationTrigger>(options, AutomationRuleKind.SessionLock, Strings.AutomationsTypeLockName, Strings.AutomationsTypeLockExplanation, hasPresets);
        AddEventOption<SessionUnlockAutomationTrigger>(options, AutomationRuleKind.SessionUnlock, Strings.AutomationsTypeUnlockName, Strings.AutomationsTypeUnlockExplanation, hasPresets);
        AddEventOption<ResumeAutomationTrigger>(options, AutomationRuleKind.Resume, Strings.AutomationsTypeWakeName, Strings.AutomationsTypeWakeExplanation, hasPresets);

        // A display set needs a preset that no other display-set rule uses yet.
        var displaySetAvailable = hasPresets && _settings.Presets.Any(UnusedDisplaySetPreset);
        // With no presets at all, the reason asks for a preset. Otherwise every preset is already
        // used by a display set.
        var displaySetReason = displaySetAvailable
            ? string.Empty
            : !hasPresets ? Strings.AutomationsNeedPresetReason : Strings.AutomationsEveryPresetUsedReason;
        options.Add(Option(AutomationRuleKind.DisplaySet, Strings.AutomationsTypeMonitorSetName, Strings.AutomationsTypeMonitorSetExplanation, displaySetAvailable, displaySetReason, needsPreset: !displaySetAvailable && !hasPresets));

        // Offered while any target, the all-monitors schedule or a monitor without a schedule, is
        // still free.
        var hasTarget = CreateScheduleTargets().Any(target => target.IsAvailable);
        options.Add(Option(
            AutomationRuleKind.Schedule,
            Strings.AutomationsTypeScheduleName,
            Strings.AutomationsScheduleHint,
            hasTarget,
            hasTarget ? string.Empty : Strings.AutomationsEveryMonitorHasScheduleReason));

        options.Add(Option(AutomationRuleKind.Application, Strings.AutomationsTypeApplicationName, Strings.AutomationsApplicationHint, hasPresets, hasPresets ? string.Empty : Strings.AutomationsNeedPresetReason, needsPreset: !hasPresets));

        return options;
    }

    public void FilterTypeOptions(IEnumerable<AutomationTypeOptionViewModel> options, string? search)
    {
        // The trimmed search is kept. An empty search shows every option.
        _searchText = search?.Trim() ?? string.Empty;
        foreach (var option in options)
        {
            // An option matches when its name or hint contains the search text, ignoring case in
            // the current culture. For example, "bat" finds both battery options.
            option.IsVisible = _searchText.Length == 0
                || option.Name.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase)
                || option.Hint.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// The first entry is the all-monitors schedule, followed by every monitor profile in settings
    /// order. Each is unavailable once its schedule is enabled.
    /// </summary>
    public IReadOnlyList<ScheduleTargetOption> CreateScheduleTargets() =>
    [
        new ScheduleTargetOption(
            MonitorId: null,
            Name: Strings.AutomationsAllMonitorsLabel,
            IsAvailable: !_settings.GlobalScheduleEnabled,
            UnavailableReason: _settings.GlobalScheduleEnabled ? Strings.AutomationsTypeAlreadyAdded : string.Empty),
        .. (_settings.Monitors ?? []).Select(TargetOption)
    ];

    public void BeginDraft(AutomationRuleKind kind, string? scheduleMonitorId = null)
    {
        // A kind that cannot be created right now is ignored, and no draft opens.
        if (!IsCreatableType(kind, scheduleMonitorId))
        {
            return;
        }

        // Each draft starts with no preset, the default 30% threshold and an empty display-set
        // signature.
        _draftKind = kind;
        _draftScheduleMonitorId = scheduleMonitorId;
        _draftPresetId = null;
        _draftLowBatteryThreshold = 30;
        _draftDisplaySetSignature = string.Empty;
        // An idle draft starts from the current idle settings, so a rule that was deleted and
        // re-added keeps its old values.
        if (kind == AutomationRuleKind.Idle)
        {
            _draftIdleTimeoutMinutes = _settings.IdleTimeoutMinutes;
            _idleTimeoutText = _draftIdleTimeoutMinutes.ToString(CultureInfo.CurrentCulture);
            _draftPreviewBrightness = _settings.IdleBrightness;
            _draftFullscreenIsActivity = _settings.IdleFullscreenIsActivity;
            _draftMediaIsActivity = _settings.IdleMediaIsActivity;
        }
        else if (kind == AutomationRuleKind.Schedule)
        {
            // A schedule draft copies times and brightness from the monitor's profile, or from
            // global settings for the all-monitors schedule or an unknown monitor.
            var profile = FindMonitor(scheduleMonitorId);
            _scheduleStart = profile?.ScheduleStart ?? _settings.GlobalScheduleStart;
            _scheduleEnd = profile?.ScheduleEnd ?? _settings.GlobalScheduleEnd;
            _draftPreviewBrightness = profile?.ScheduledBrightness ?? _settings.GlobalScheduledBrightness;
        }
        // The selection is cleared before draft mode starts. IsDraft must be true before
        // RebuildPresetOptions and PopulateIdleTargets run, because both read EditorKind.
        SelectedRow = null;
        IsDraft = true;
        RebuildPresetOptions();
        PopulateIdleTargets(isDraft: true);
        RaiseDraftPropertiesChanged();
        RaiseCanConfirmDraftChanged();
    }

    /// <summary>Starts an Application draft from a trigger assembled by the caller.</summary>
    public void BeginApplicationDraft(ApplicationAutomationTrigger triggerDraft)
    {
        _draftKind = AutomationRuleKind.Application;
        _draftScheduleMonitorId = null;
        _draftPresetId = null;
        // The caller's instance is kept and mutated by scope switches. ConfirmDraft saves a copy,
        // not this instance. Unlike BeginDraft, no availability check runs.
        _applicationDraftTrigger = triggerDraft;
        SelectedRow = null;
        IsDraft = true;
        RebuildPresetOptions();
        RaiseDraftPropertiesChanged();
        RaiseCanConfirmDraftChanged();
    }

    public void SelectExistingApplicationRule(Guid automationId)
    {
        // Does nothing when no row has that rule id.
        var row = Rows.FirstOrDefault(row => row.Automation?.Id == automationId);
        if (row is not null)
        {
            SelectedRow = row;
        }
    }

    /// <summary>
    /// ApplicationAutomationMatcher decides what counts as a duplicate. excludeRuleId keeps a saved
    /// rule from matching itself.
    /// </summary>
    internal bool IsDuplicateApplicationTrigger(ApplicationAutomationTrigger candidate, Guid? excludeRuleId = null)
        => ApplicationAutomationMatcher.HasStrictDuplicate(_settings.Automations, candidate, excludeRuleId);

    /// <summary>
    /// Returns the first other rule that is a strict duplicate, skipping null entries; the conflict
    /// notice links to it.
    /// </summary>
    internal Automation? FindDuplicateAutomation(ApplicationAutomationTrigger candidate, Guid? excludeRuleId = null)
        => (_settings.Automations ?? [])
            .FirstOrDefault(rule => rule is not null && rule.Id != excludeRuleId && rule.Trigger is ApplicationAutomationTrigger other
                && ApplicationAutomationMatcher.AreStrictDuplicates(other, candidate));

    /// <summary>Replaces the selected rule's application with a newly picked one.</summary>
    public void ApplyRepickedApplication(ApplicationAutomationTrigger picked)
    {
        // Works only for a selected saved application rule.
        if (SelectedRow?.Automation is not { } rule || rule.Trigger is not ApplicationAutomationTrigger trigger)
        {
            return;
        }

        // A duplicate leaves the rule untouched and shows the conflict notice instead.
        if (IsDuplicateApplicationTrigger(picked, rule.Id))
        {
            ApplyApplicationEditConflict(FindDuplicateAutomation(picked, rule.Id));
            return;
        }

        // Copies the picked fields into the existing trigger, so the rule's id, preset and enabled
        // state stay the same.
        trigger.MatchMode = picked.MatchMode;
        trigger.ExecutableName = picked.ExecutableName;
        trigger.ExecutablePath = picked.ExecutablePath;
        trigger.DisplayName = picked.DisplayName;
        trigger.LastKnownPath = picked.LastKnownPath;
        // The old path's cached result is dropped so the rebuild checks the new path.
        _applicationPathExistenceCache.Remove(rule.Id);
        ClearApplicationEditConflict();
        MutateSettingsAndRebuild(SelectedRow.StableKey);
    }

    private void SwitchApplicationMatchMode(ApplicationMatchMode mode)
    {
        var trigger = CurrentApplicationTrigger;
        if (trigger is null || trigger.MatchMode == mode)
        {
            return;
        }
        // Specific scope needs a path; without one the request is ignored.
        if (mode == ApplicationMatchMode.ExecutablePath && string.IsNullOrEmpty(trigger.ExecutablePath))
        {
            return;
        }

        // A draft trigger is changed at once. The duplicate check runs again only to show or hide
        // the notice, and ConfirmDraft still refuses duplicates.
        if (IsDraft)
        {
            trigger.MatchMode = mode;
            ClearDraftDuplicateConflict();
            RaiseApplicationPropertiesChanged();
            RaiseCanConfirmDraftChanged();
            return;
        }

        var rule = SelectedRow?.Automation;
        if (rule is null)
        {
            return;
        }

        // A saved rule tests a copy first, so a duplicate never reaches the stored trigger.
        var candidate = WithMatchMode(trigger, mode);
        if (IsDuplicateApplicationTrigger(candidate, rule.Id))
        {
            // The trigger stays on its old mode; the conflict notice offers the other rule instead.
            ApplyApplicationEditConflict(FindDuplicateAutomation(candidate, rule.Id));
            return;
        }

        ClearApplicationEditConflict();
        trigger.MatchMode = mode;
        MutateSettingsAndRebuild(SelectedRow!.StableKey);
    }

    /// <summary>Shows or clears the conflict notice for the application draft.</summary>
    private void ClearDraftDuplicateConflict()
    {
        // No excludeRuleId is passed, because the draft is not in the Automations list yet.
        var draftTrigger = _applicationDraftTrigger;
        if (draftTrigger is null)
        {
            ClearApplicationEditConflict();
            return;
        }

        if (IsDuplicateApplicationTrigger(draftTrigger))
        {
            ApplyApplicationEditConflict(FindDuplicateAutomation(draftTrigger));
            return;
        }

        ClearApplicationEditConflict();
    }

    private void FollowApplicationNameChange()
    {
        // Runs only while the path warning shows. It moves a Specific rule whose path vanished to
        // name matching, so it then fires for any executable with that name.
        if (!CanFollowApplicationName
            || SelectedRow?.Automation is not { } rule
            || rule.Trigger is not ApplicationAutomationTrigger trigger)
        {
            return;
        }

        // Tests a copy in ExecutableName mode, so a duplicate leaves the saved rule unchanged.
        var candidate = WithMatchMode(trigger, ApplicationMatchMode.ExecutableName);
        if (IsDuplicateApplicationTrigger(candidate, rule.Id))
        {
            ApplyApplicationEditConflict(FindDuplicateAutomation(candidate, rule.Id));
            return;
        }

        ClearApplicationEditConflict();
        trigger.MatchMode = ApplicationMatchMode.ExecutableName;
        MutateSettingsAndRebuild(SelectedRow.StableKey);
    }

    private async Task RestoreApplicationAsync()
    {
        if (!ShowApplicationRestoreCta || _layerController is null || SelectedRow?.Automation is not { } rule)
        {
            return;
        }

        // Waits for the layer controller to deactivate the layer; no cancellation is possible.
        await _layerController.DeactivateAsync(CancellationToken.None);
        // Recorded after deactivation, so the confirmation banner shows once the refresh sees the
        // rule inactive.
        _suppressedApplicationRestorationId = rule.Id;
        // Refreshes now rather than waiting up to a second for the timer.
        RefreshActiveStates();
    }

    private void ApplyApplicationEditConflict(Automation? existing)
    {
        // Besides the notice flags, it re-announces the command state, because View Conflict is
        // enabled only while a conflicting rule is stored.
        _applicationEditConflict = existing;
        Raise(nameof(HasApplicationEditConflict));
        Raise(nameof(ApplicationEditConflictMessage));
        ViewApplicationEditConflictCommand.RaiseCanExecuteChanged();
    }

    private void ClearApplicationEditConflict()
    {
        ApplyApplicationEditConflict(null);
    }

    /// <summary>Navigates to the existing automation that blocked the edit.</summary>
    private void ShowApplicationEditConflict()
    {
        var existing = _applicationEditConflict;
        if (existing is null)
        {
            return;
        }

        // The id is read first. The draft is cancelled before moving, and selecting the found rule
        // clears the notice through the SelectedRow setter. If no row has that id, the draft is
        // still cancelled.
        var id = existing.Id;
        if (IsDraft)
        {
            CancelDraft();
        }

        SelectExistingApplicationRule(id);
    }

    /// <summary>
    /// Returns a new trigger with the five identity fields copied and the mode replaced. It lets
    /// candidates be tested without touching a stored trigger, and gives ConfirmDraft a copy to
    /// save.
    /// </summary>
    private static ApplicationAutomationTrigger WithMatchMode(ApplicationAutomationTrigger trigger, ApplicationMatchMode mode)
        => new()
        {
            MatchMode = mode,
            ExecutableName = trigger.ExecutableName,
            ExecutablePath = trigger.ExecutablePath,
            DisplayName = trigger.DisplayName,
            LastKnownPath = trigger.LastKnownPath
        };

    /// <summary>Starts or stops refreshing the active state while the automations surface is shown.</summary>
    internal void SetIdleMonitoring(bool active)
    {
        // Showing the screen rechecks executable paths and starts active-state polling. Hiding it
        // stops the polling.
        if (active)
        {
            RefreshExecutableChecks();
            StartActiveAutomationRefreshTimer();
        }
        else
        {
            StopActivityTimer();
        }
    }

    /// <summary>Drops cached path checks and rebuilds the rows.</summary>
    internal void RefreshExecutableChecks()
    {
        // Skips the rebuild when nothing is cached and no application row exists, since nothing
        // could change.
        if (_applicationPathExistenceCache.Count != 0 || Rows.Any(r => r.Kind == AutomationRuleKind.Application))
        {
            _applicationPathExistenceCache.Clear();
            Rebuild(SelectedRow?.StableKey);
        }
    }

    private void StartActiveAutomationRefreshTimer()
    {
        // Never starts twice, and never starts without a layer controller, because there would be
        // nothing to poll.
        if (_activeRefreshTimer is not null || _layerController is null)
        {
            return;
        }
        // A DispatcherTimer ticks on the UI thread, so the tick handler can update row properties
        // directly.
        _activeRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _activeRefreshTimer.Tick += ActiveRefreshTimer_Tick;
        _activeRefreshTimer.Start();
        // Refreshes once at start so the first state does not lag a tick behind.
        RefreshActiveStates();
    }

    internal void StopActivityTimer()
    {
        // Stopping and dropping the timer lets a later start create a fresh one.
        _activeRefreshTimer?.Stop();
        _activeRefreshTimer = null;
    }

    internal void RefreshActiveStates()
    {
        // Updates IsActive on the existing rows without rebuilding, so the selection and editor
        // text stay as they are.
        foreach (var row in Rows)
        {
            if (row.Kind == AutomationRuleKind.Application && row.Automation is { } rule)
            {
                row.IsActive = IsApplicationRuleActive(rule);
            }
        }

        Raise(nameof(IsSelectedApplicationActive));
        Raise(nameof(ApplicationActiveBody));
        Raise(nameof(ShowApplicationRestoreCta));
        Raise(nameof(ShowApplicationRestoreConfirmation));
        Raise(nameof(ApplicationRestoreResumesText));
        RestoreApplicationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Stores the latest indicator for a monitor (null clears it) and refreshes the
    /// schedule rows.</summary>
    internal void SetMonitorIndicator(string monitorStableId, AutomationIndicator? indicator)
    {
        // A null indicator removes the monitor's entry, which makes its schedule row inactive.
        if (indicator is null)
        {
            _indicatorsByMonitorId.Remove(monitorStableId);
        }
        else
        {
            _indicatorsByMonitorId[monitorStableId] = indicator;
        }

        ApplyIndicators();
    }

    private void ApplyIndicators()
    {
        foreach (var row in Rows.Where(r => r.Kind == AutomationRuleKind.Schedule))
        {
            // A monitor's schedule row is active only when an indicator is stored for its stable
            // id and IsGlobal is false (its own schedule drives it). The all-monitors row is
            // active when any stored indicator comes from the global schedule.
            row.IsActive = row.MonitorProfile is null
                ? _indicatorsByMonitorId.Values.Any(i => i.IsGlobal)
                : _indicatorsByMonitorId.TryGetValue(row.MonitorProfile.StableId, out var one) && !one.IsGlobal;
        }

        Raise(nameof(IsSelectedScheduleActive));
        Raise(nameof(ScheduleActiveBody));
    }

    private AutomationIndicator? SelectedScheduleIndicator()
    {
        // Only schedule rows have indicators; any other selection returns null, which empties
        // ScheduleActiveBody.
        if (SelectedRow?.Kind != AutomationRuleKind.Schedule)
        {
            return null;
        }
        if (SelectedRow.MonitorProfile is { } profile)
        {
            return _indicatorsByMonitorId.TryGetValue(profile.StableId, out var one) && !one.IsGlobal ? one : null;
        }
        return _indicatorsByMonitorId.Values.FirstOrDefault(i => i.IsGlobal);
    }

    public void SelectFirstReference(Guid presetId)
    {
        // Picks the first row, in row order, whose rule runs the preset. Schedule and idle rows
        // have no Automation, so they never match.
        var row = Rows.FirstOrDefault(row => row.Automation?.PresetId == presetId);
        if (row is not null)
        {
            SelectedRow = row;
        }
    }

    /// <summary>
    /// Counts only rules that have a row. An earlier duplicate of an event type is hidden and
    /// therefore not counted.
    /// </summary>
    public bool HasProjectedReference(Guid presetId)
        => Rows.Any(row => row.Automation?.PresetId == presetId);

    private void AddAutomationRows()
    {
        // A null Automations list is treated as empty.
        var automations = _settings.Automations ?? [];
        // The most recently added rule of each event type wins the row; earlier duplicates stay in
        // the list untouched.
        var rowForTypedRule = automations
            .Where(rule => rule?.Trigger is not null && IsEventTrigger(rule.Trigger))
            .GroupBy(rule => rule.Trigger!.GetType())
            .ToDictionary(group => group.Key, group => group.Last());
        foreach (var automation in automations)
        {
            var trigger = automation?.Trigger;
            // Application rules are skipped here; AddMonitorRows adds them last.
            if (trigger is null or ApplicationAutomationTrigger)
            {
                continue;
            }
            // Only the row winner of each event type is shown. For example, with two battery rules
            // the later one gets the row and the "event:Battery" key.
            if (IsEventTrigger(trigger) && rowForTypedRule[trigger.GetType()] != automation)
            {
                continue;
            }
            // Triggers without a known kind produce no row.
            if (TriggerKind(trigger) is { } kind)
            {
                Rows.Add(CreateAutomationRow(automation!, kind));
            }
        }
    }

    private void AddMonitorRows()
    {
        // The all-monitors schedule row comes first when enabled.
        if (_settings.GlobalScheduleEnabled)
        {
            Rows.Add(CreateMonitorScheduleRow(null));
        }

        // Monitor schedules are ordered by DisplayOrder, with monitors lacking one placed last,
        // then by stable id ignoring case, so the order is stable across rebuilds.
        foreach (var profile in (_settings.Monitors ?? [])
            .Where(monitor => monitor.ScheduleEnabled)
            .OrderBy(monitor => monitor.DisplayOrder ?? int.MaxValue)
            .ThenBy(monitor => monitor.StableId, StringComparer.OrdinalIgnoreCase))
        {
            Rows.Add(CreateMonitorScheduleRow(profile));
        }

        if (_settings.IdleDimmingEnabled)
        {
            // Idle dimming has a single fixed key, "idle", so selection survives rebuilds.
            Rows.Add(new AutomationRowViewModel
            {
                StableKey = "idle",
                Kind = AutomationRuleKind.Idle,
                Group = AutomationRuleGroup.Condition,
                GroupLabel = Strings.AutomationsHeaderContext,
                Subject = string.Format(Strings.AutomationsIdleSubjectFormat, _settings.IdleTimeoutMinutes),
                Effect = string.Format(Strings.AutomationsCompactEffectFormat, _settings.IdleBrightness, Strings.AutomationsAllMonitorsLabel),
                BehaviorSummary = Strings.AutomationsAppliesWhileThisIsTrue,
                IsPaused = _settings.IdleDimmingPaused
            });
        }

        // Application rules keep their settings order, so a newly added rule is always the last
        // application row.
        foreach (var automation in (_settings.Automations ?? [])
            .Where(rule => rule?.Trigger is ApplicationAutomationTrigger))
        {
            Rows.Add(CreateApplicationRuleRow(automation));
        }
    }

    private AutomationRowViewModel CreateApplicationRuleRow(Automation automation)
    {
        // The cast cannot fail: both callers pass only rules whose trigger is an
        // ApplicationAutomationTrigger.
        var trigger = (ApplicationAutomationTrigger)automation.Trigger;
        var preset = _settings.Presets.FirstOrDefault(preset => preset.Id == automation.PresetId);
        var presetEffect = CreateEventPresetEffect(automation.PresetId, preset);
        var executableName = string.IsNullOrWhiteSpace(trigger.DisplayName) ? trigger.ExecutableName : trigger.DisplayName;
        if (string.IsNullOrWhiteSpace(executableName))
        {
            executableName = Strings.AutomationsTypeApplicationName;
        }
        // The disk is checked only for Specific rules with a path; name-matched rules never warn.
        var hasMissingApplicationPath = trigger.MatchMode == ApplicationMatchMode.ExecutablePath
            && !string.IsNullOrEmpty(trigger.ExecutablePath)
            && !PathExistsOnDisk(automation.Id, trigger.ExecutablePath);
        // A blank name, or a Specific rule with a blank path, cannot match any executable.
        var hasIncompleteIdentity = string.IsNullOrWhiteSpace(trigger.ExecutableName)
            || (trigger.MatchMode == ApplicationMatchMode.ExecutablePath && string.IsNullOrWhiteSpace(trigger.ExecutablePath));
        var hasProblem = presetEffect.IsEffectWarning || hasIncompleteIdentity || hasMissingApplicationPath;
        var problemTitle = presetEffect.ProblemTitle;
        var problemBody = presetEffect.ProblemBody;
        var repairHint = presetEffect.RepairHint;
        // Problems are ranked: a preset problem wins, then an incomplete identity, then a missing
        // path. A missing path changes only the title, keeping the preset-effect body and hint,
        // which are empty when the preset is fine.
        if (!presetEffect.IsEffectWarning && hasIncompleteIdentity)
        {
            problemTitle = Strings.AutomationsTriggerMissingPresetTitle;
            problemBody = Strings.AutomationsMissingApplicationBody;
            repairHint = Strings.AutomationsRepairMissingApplicationHint;
        }
        else if (!presetEffect.IsEffectWarning && hasMissingApplicationPath)
        {
            problemTitle = Strings.AutomationsPathChangedBannerTitle;
        }
        // Keyed by rule id, so each application rule keeps its own selection across rebuilds.
        return new AutomationRowViewModel
        {
            StableKey = $"automation:{automation.Id}",
            Kind = AutomationRuleKind.Application,
            Group = AutomationRuleGroup.Condition,
            GroupLabel = Strings.AutomationsHeaderContext,
            Subject = executableName,
            Effect = presetEffect.EffectText,
            BehaviorSummary = presetEffect.IsEffectWarning || hasIncompleteIdentity || preset is null
                ? string.Empty
                : ApplicationClassificationSentence(preset),
            Annotation = ApplicationRuleAnnotationSummary(automation, trigger),
            WarningAnnotation = !presetEffect.IsEffectWarning && hasMissingApplicationPath
                ? Strings.AutomationsPathChangedBannerTitle
                : string.Empty,
            IsEffectWarning = presetEffect.IsEffectWarning,
            HasProblem = hasProblem,
            ProblemTitle = problemTitle,
            ProblemBody = problemBody,
            RepairHint = repairHint,
            IsActive = IsApplicationRuleActive(automation),
            IsPaused = !automation.IsEnabled,
            Automation = automation
        };
    }

    private AutomationRowViewModel CreateAutomationRow(Automation automation, AutomationRuleKind kind)
    {
        var preset = _settings.Presets.FirstOrDefault(preset => preset.Id == automation.PresetId);
        var presetEffect = CreateEventPresetEffect(automation.PresetId, preset);
        // A display set with a blank signature matches no monitor arrangement, so it counts as a
        // structural problem.
        var hasStructureProblem = kind == AutomationRuleKind.DisplaySet
            && string.IsNullOrWhiteSpace((automation.Trigger as DisplaySetAutomationTrigger)?.Signature);
        var hasProblem = presetEffect.IsEffectWarning || hasStructureProblem;
        var problemTitle = presetEffect.ProblemTitle;
        var problemBody = presetEffect.ProblemBody;
        var repairHint = presetEffect.RepairHint;
        // A preset problem takes priority; the structure message is used only when the preset is
        // fine.
        if (!presetEffect.IsEffectWarning && hasStructureProblem)
        {
            problemTitle = Strings.AutomationsTriggerMissingPresetTitle;
            problemBody = Strings.AutomationsDisplaySetMissingStructureBody;
            repairHint = Strings.AutomationsRepairMissingStructureHint;
        }
        var annotation = kind == AutomationRuleKind.DisplaySet ? PresetCaptureSummary(automation) : string.Empty;
        return new AutomationRowViewModel
        {
            StableKey = IsEventTrigger(automation.Trigger) ? $"event:{kind}" : $"automation:{automation.Id}",
            Kind = kind,
            Group = AutomationRuleGroup.Event,
            GroupLabel = Strings.AutomationsHeaderTrigger,
            Subject = kind == AutomationRuleKind.DisplaySet ? DisplaySignatureText((automation.Trigger as DisplaySetAutomationTrigger)?.Signature) : EventTitle(kind),
            Effect = presetEffect.EffectText,
            IsEffectWarning = presetEffect.IsEffectWarning,
            Annotation = annotation,
            HasProblem = hasProblem,
            ProblemTitle = problemTitle,
            ProblemBody = problemBody,
            RepairHint = repairHint,
            IsPaused = !automation.IsEnabled,
            Automation = automation
        };
    }

    private AutomationRowViewModel CreateMonitorScheduleRow(MonitorProfile? profile)
    {
        // A monitor row reads its profile; the all-monitors row reads the global settings.
        var useSolar = profile?.ScheduleUseSolar ?? _settings.GlobalScheduleUseSolar;
        var startOffset = profile?.ScheduleStartOffsetMinutes ?? _settings.GlobalScheduleStartOffsetMinutes;
        var endOffset = profile?.ScheduleEndOffsetMinutes ?? _settings.GlobalScheduleEndOffsetMinutes;
        string scheduleText;
        if (useSolar)
        {
            // Every solar row uses the single global location, resolved for today's local date.
            var solarWindow = SolarTimeCalculator.ResolveNightWindow(
                DateOnly.FromDateTime(DateTime.Now),
                _settings.SolarLatitude,
                _settings.SolarLongitude,
                TimeZoneInfo.Local,
                startOffset,
                endOffset);
            // An unresolved window shows the location-unset text instead of times.
            scheduleText = Strings.AutomationsSchedulePrefix + (solarWindow is { } resolved
                ? resolved.Item1 + Strings.AutomationsTimeRangeArrow + resolved.Item2
                : Strings.AutomationsSolarArrowLocationUnset);
        }
        else
        {
            var start = profile?.ScheduleStart ?? _settings.GlobalScheduleStart;
            var end = profile?.ScheduleEnd ?? _settings.GlobalScheduleEnd;
            scheduleText = start + Strings.AutomationsTimeRangeArrow + end;
        }
        return new AutomationRowViewModel
        {
            StableKey = profile is null ? "schedule" : $"schedule:{profile.StableId}",
            Kind = AutomationRuleKind.Schedule,
            Group = AutomationRuleGroup.Condition,
            GroupLabel = Strings.AutomationsHeaderContext,
            Subject = scheduleText,
            Effect = string.Format(Strings.AutomationsCompactEffectFormat, profile?.ScheduledBrightness ?? _settings.GlobalScheduledBrightness, profile is null ? Strings.AutomationsAllMonitorsLabel : MonitorName(profile)),
            BehaviorSummary = Strings.AutomationsAppliesWhileThisIsTrue,
            Annotation = profile is not null && IsMonitorDisconnected(profile.StableId) ? Strings.AutomationsMonitorIsCaptureSourceAnnotation : string.Empty,
            IsPaused = profile?.SchedulePaused ?? _settings.GlobalSchedulePaused,
            MonitorProfile = profile
        };
    }

    /// <summary>
    /// Returns the row's effect text, whether it is a warning, and the problem texts. No preset id
    /// gives the no-preset warning; an id whose preset was deleted gives the missing-preset
    /// warning; otherwise it shows the applied text with the preset's name.
    /// </summary>
    private static (string EffectText, bool IsEffectWarning, string ProblemTitle, string ProblemBody, string RepairHint) CreateEventPresetEffect(Guid? presetId, Preset? preset)
    {
        if (presetId is null)
        {
            return (Strings.AutomationsNoPresetSubject, true, Strings.AutomationsTriggerMissingPresetTitle, Strings.AutomationsTriggerMissingPresetBody, Strings.AutomationsRepairTriggerMissingPresetHint);
        }

        if (preset is null)
        {
            return (Strings.AutomationsMissingRuleTitle, true, Strings.AutomationsMissingRuleTitle, Strings.AutomationsMissingMonitorBodyPlural, Strings.AutomationsRepairMissingMonitorHint);
        }

        return (string.Format(Strings.AutomationsAppliedEffectWithPresetFormat, preset.Name), false, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>Describes whether an application rule's preset is restored when the rule ends.</summary>
    private static string ApplicationClassificationSentence(Preset preset)
    {
        // The sentence depends on the summary: restorable and stay-applied together give the
        // can-restore text, restorable alone gives the applies-while text, stay-applied alone
        // gives the cannot-restore text, and neither or a null summary gives nothing.
        var result = PresetAssignmentSummary.Summarize(preset.Assignments);
        if (result is null)
        {
            return string.Empty;
        }
        if (result.HasRestorable)
        {
            return result.HasStayApplied ? Strings.AutomationsCanRestore : Strings.AutomationsAppliesWhileThisIsTrue;
        }
        return result.HasStayApplied ? Strings.AutomationsCannotRestore : string.Empty;
    }

    /// <summary>Annotations for a display-set rule: a disconnected monitor in its set, and other
    /// presets bound to the same set.</summary>
    private string PresetCaptureSummary(Automation automation)
    {
        if (automation.Trigger is not DisplaySetAutomationTrigger { Signature: { Length: > 0 } } displaySet)
        {
            return string.Empty;
        }

        var annotations = new List<string>();
        // Flags the set when any monitor id in the signature is missing from the live list.
        if (displaySet.Signature.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(IsMonitorDisconnected))
        {
            annotations.Add(Strings.AutomationsMonitorIsCaptureSourceAnnotation);
        }

        // Collects the existing presets of every display-set rule with the same signature,
        // ignoring case and counting this rule too. Each preset is counted once, and deleted
        // presets are skipped.
        var presets = (_settings.Automations ?? [])
            .Where(rule => rule?.Trigger is DisplaySetAutomationTrigger other
                && string.Equals(other.Signature, displaySet.Signature, StringComparison.OrdinalIgnoreCase))
            .ToArray()
            .Select(rule => _settings.Presets.FirstOrDefault(preset => preset.Id == rule.PresetId))
            .Where(preset => preset is not null)
            .Select(preset => preset!)
            .GroupBy(preset => preset.Id)
            .Select(group => group.First())
            .ToArray();
        // Two or more distinct presets for one set conflict. The note names the one with the
        // lowest Order; for example, presets ordered 3 and 1 name the Order 1 preset.
        if (presets.Length >= 2)
        {
            var first = presets.OrderBy(preset => preset.Order).First();
            annotations.Add(string.Format(Strings.AutomationsDisplaySetPresetConflictFormat, first.Name));
        }

        return string.Join(Strings.AutomationsAnnotationSeparator, annotations);
    }

    private bool IsMonitorDisconnected(string monitorStableId)
    {
        var liveMonitors = _liveMonitors();
        // A monitor counts as disconnected only when live monitors are known, detection is idle,
        // and none of them has this id (ignoring case). An empty list or a running scan never
        // flags it.
        return liveMonitors.Count > 0
            && !_isDetecting()
            && !liveMonitors.Any(monitor => string.Equals(monitor.Id, monitorStableId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reloads the editor text from settings, so invalid text left in a field is discarded when the
    /// selection changes.
    /// </summary>
    private void PopulateEditorFromSelectedRow()
    {
        RebuildPresetOptions();
        if (SelectedRow?.Kind == AutomationRuleKind.Schedule)
        {
            _scheduleStart = SelectedRow.MonitorProfile?.ScheduleStart ?? _settings.GlobalScheduleStart;
            _scheduleEnd = SelectedRow.MonitorProfile?.ScheduleEnd ?? _settings.GlobalScheduleEnd;
        }
        if (SelectedRow?.Kind == AutomationRuleKind.Idle)
        {
            _idleTimeoutText = _settings.IdleTimeoutMinutes.ToString(CultureInfo.CurrentCulture);
        }
        PopulateIdleTargets(isDraft: false);
        RaiseDraftPropertiesChanged();
    }

    private void RebuildPresetOptions()
    {
        AvailablePresetOptions.Clear();
        var kind = EditorKind;
        // Presets are listed by Order.
        foreach (var preset in _settings.Presets.OrderBy(preset => preset.Order))
        {
            // A display-set editor hides presets another display-set rule already uses, but keeps
            // the selected rule's own preset. A draft has no selected row, so every used preset is
            // hidden.
            if (kind == AutomationRuleKind.DisplaySet
                && IsPresetUsedByDisplaySet(preset.Id)
                && preset.Id != SelectedRow?.Automation?.PresetId)
            {
                continue;
            }
            AvailablePresetOptions.Add(new PresetSelectionOption(preset.Id, preset.Name));
        }
        Raise(nameof(PresetPickerLabel));
        Raise(nameof(SelectedPreset));
    }

    private void PopulateIdleTargets(bool isDraft, bool forceReload = false)
    {
        // Any editor other than idle clears the targets so no stale monitors show.
        if (EditorKind != AutomationRuleKind.Idle)
        {
            if (IdleTargets.Count > 0)
            {
                IdleTargets.Clear();
            }
            return;
        }

        // Live monitors are indexed by id ignoring case; two live monitors whose ids differ only
        // in case would make ToDictionary throw.
        var liveById = _liveMonitors().ToDictionary(monitor => monitor.Id, StringComparer.OrdinalIgnoreCase);
        // Existing target view models are reused and updated rather than replaced, so the list
        // controls keep their items.
        var existingById = IdleTargets.ToDictionary(target => target.MonitorId, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<AutomationIdleTargetViewModel>(_settings.Monitors.Count);
        Action onChanged = () => OnIdleTargetChanged(isDraft);
        foreach (var profile in _settings.Monitors.OrderBy(monitor => monitor.DisplayOrder ?? int.MaxValue))
        {
            liveById.TryGetValue(profile.StableId, out var live);
            // Annotates a profile with no live monitor only when a live list exists and detection
            // is idle.
            var annotation = live is null && liveById.Count > 0 && !_isDetecting()
                ? Strings.AutomationsMonitorIsCaptureSourceAnnotation
                : string.Empty;
            // A connected monitor offers its live inputs; a disconnected one offers the inputs
            // stored in its profile. A code is selected when it appears in IdleDimmingInputCodes.
            IEnumerable<(byte Code, string Name, bool IsSelected)> inputs = live is not null
                ? live.Inputs.Select(input => (input.Code, input.Name, profile.IdleDimmingInputCodes.Contains(input.Code)))
                : profile.CustomInputs.Select(input => (input.Code, input.Name, profile.IdleDimmingInputCodes.Contains(input.Code)));
            if (!existingById.TryGetValue(profile.StableId, out var target))
            {
                target = new AutomationIdleTargetViewModel(profile.StableId, live?.DisplayName ?? MonitorName(profile), profile.IdleDimmingEnabled, annotation, onChanged);
                foreach (var (code, name, isSelected) in inputs)
                {
                    target.Inputs.Add(new AutomationIdleInputViewModel(code, name, isSelected, onChanged));
                }
            }
            else
            {
                // Apply updates an existing target in place; forceReload is passed through from
                // RefreshRows.
                target.Apply(live?.DisplayName ?? MonitorName(profile), annotation, profile.IdleDimmingEnabled, inputs, forceReload);
            }
            ordered.Add(target);
        }

        var keep = ordered.ToHashSet();
        // Removes targets for profiles that no longer exist, walking backwards so removals do not
        // shift the indexes still to visit.
        for (var index = IdleTargets.Count - 1; index >= 0; index--)
        {
            if (!keep.Contains(IdleTargets[index]))
            {
                IdleTargets.RemoveAt(index);
            }
        }
        // Inserts or moves items so the collection matches display order with the fewest
        // collection changes.
        for (var index = 0; index < ordered.Count; index++)
        {
            var target = ordered[index];
            var current = IdleTargets.IndexOf(target);
            if (current < 0)
            {
                IdleTargets.Insert(index, target);
            }
            else if (current != index)
            {
                IdleTargets.Move(current, index);
            }
        }
        Raise(nameof(IdleTargets));
    }

    private void OnIdleTargetChanged(bool isDraft)
    {
        // Draft changes stay in the target view models until ConfirmDraft calls
        // PersistIdleTargets.
        if (isDraft)
        {
            return;
        }
        PersistIdleTargets();
        _settingsMutated();
    }

    private void PersistIdleTargets()
    {
        var liveById = _liveMonitors().ToDictionary(monitor => monitor.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var target in IdleTargets)
        {
            // Targets whose profile has vanished are skipped.
            var profile = FindMonitor(target.MonitorId);
            if (profile is null)
            {
                continue;
            }
            var codes = target.Inputs.Where(input => input.IsSelected).Select(input => input.Code).ToList();
            profile.IdleDimmingEnabled = target.IsEnabled;
            profile.IdleDimmingInputCodes = codes;
            // Also updates the live monitor's profile and inputs, so the monitor's own view
            // reflects the change without a reload.
            if (liveById.TryGetValue(target.MonitorId, out var live))
            {
                live.Profile.IdleDimmingEnabled = target.IsEnabled;
                var allowed = codes.ToHashSet();
                foreach (var input in live.Inputs)
                {
                    input.IsIdleDimmingAllowed = allowed.Contains(input.Code);
                }
            }
        }
    }

    private void ApplyScheduleTime(bool isStart)
    {
        // Only a selected saved schedule is written; drafts keep the time in the text fields until
        // ConfirmDraft.
        if (IsDraft || !IsScheduleEditor || SelectedRow is null)
        {
            return;
        }

        var value = isStart ? ScheduleStart : ScheduleEnd;
        // Text that does not parse is never stored, so settings always hold a well-formed time.
        if (!TimeOnly.TryParseExact(value, FormatCode.TimeSeconds, out _))
        {
            return;
        }

        if (SelectedRow.MonitorProfile is { } profile)
        {
            if (isStart)
            {
                profile.ScheduleStart = value;
            }
            else
            {
                profile.ScheduleEnd = value;
            }
        }
        else if (isStart)
        {
            _settings.GlobalScheduleStart = value;
        }
        else
        {
            _settings.GlobalScheduleEnd = value;
        }
        // The rebuild reselects the schedule row, and the setter reloads the text fields from
        // settings, which now hold the same value.
        MutateSettingsAndRebuild(SelectedRow.StableKey);
    }

    private void CaptureDisplaySet()
    {
        if (!CanCaptureDisplaySet)
        {
            return;
        }

        // The signature covers every live monitor. A blank result is ignored, leaving the draft or
        // the rule as it was.
        var signature = TopologySignature.Compute(_liveMonitors().Select(monitor => monitor.Id));
        if (string.IsNullOrWhiteSpace(signature))
        {
            return;
        }

        if (IsDraft)
        {
            _draftDisplaySetSignature = signature;
            Raise(nameof(DisplaySetSignature));
            Raise(nameof(HasDisplaySetSignature));
            Raise(nameof(DisplaySetNames));
            Raise(nameof(DisplaySetEditorSummary));
            RaiseCanConfirmDraftChanged();
            ClearDisplaySetCommand.RaiseCanExecuteChanged();
            return;
        }

        if (SelectedRow?.Automation?.Trigger is not DisplaySetAutomationTrigger trigger)
        {
            return;
        }
        // A saved rule's signature is replaced in place, keeping its id and preset.
        trigger.Signature = signature;
        MutateSettingsAndRebuild(SelectedRow.StableKey);
    }

    private void ClearDraftDisplaySet()
    {
        // Works only in drafts; a saved display set can only be recaptured.
        if (!IsDraft)
        {
            return;
        }

        _draftDisplaySetSignature = string.Empty;
        Raise(nameof(DisplaySetSignature));
        Raise(nameof(HasDisplaySetSignature));
        Raise(nameof(DisplaySetNames));
        Raise(nameof(DisplaySetEditorSummary));
        RaiseCanConfirmDraftChanged();
        ClearDisplaySetCommand.RaiseCanExecuteChanged();
    }

    private void ConfirmDraft()
    {
        // Checked again because the method can run without going through the command's CanExecute.
        if (!CanConfirmDraft || _draftKind is not { } kind)
        {
            return;
        }

        // Creates the list on first use so the rules below can be added.
        if (_settings.Automations is null)
        {
            _settings.Automations = [];
        }
        string? preferredKey;
        switch (kind)
        {
            case AutomationRuleKind.Battery:
            case AutomationRuleKind.AcPower:
            case AutomationRuleKind.LowBattery:
            case AutomationRuleKind.SessionLock:
            case AutomationRuleKind.SessionUnlock:
            case AutomationRuleKind.Resume:
                // Only one rule per event kind is allowed. If one already exists, nothing is added
                // and the draft stays open.
                if (_settings.Automations.Any(automation => TriggerMatchesKind(automation.Trigger, kind)))
                {
                    return;
                }

                var eventTrigger = CreateTrigger(kind);
                // Only the low-battery trigger carries the chosen threshold.
                if (eventTrigger is LowBatteryAutomationTrigger lowBattery)
                {
                    lowBattery.ThresholdPercent = _draftLowBatteryThreshold;
                }
                _settings.Automations.Add(new Automation { Trigger = eventTrigger, PresetId = _draftPresetId });
                break;
            case AutomationRuleKind.DisplaySet:
                // A display set needs a preset, and no other display-set rule may use it;
                // otherwise the draft stays open.
                if (_draftPresetId is not { } presetId || IsPresetUsedByDisplaySet(presetId))
                {
                    return;
                }
                _settings.Automations.Add(new Automation { Trigger = new DisplaySetAutomationTrigger { Signature = _draftDisplaySetSignature }, PresetId = presetId });
                break;
            case AutomationRuleKind.Idle:
                // Idle dimming is stored in settings, not as an Automation. All draft values and
                // monitor targets are written before the feature is enabled.
                _settings.IdleTimeoutMinutes = _draftIdleTimeoutMinutes;
                _settings.IdleBrightness = _draftPreviewBrightness;
                _settings.IdleFullscreenIsActivity = _draftFullscreenIsActivity;
                _settings.IdleMediaIsActivity = _draftMediaIsActivity;
                PersistIdleTargets();
                // The draft targets are dropped so the saved rule's editor builds its own targets.
                IdleTargets.Clear();
                _settings.IdleDimmingEnabled = true;
                break;
            case AutomationRuleKind.Schedule:
                var profile = FindMonitor(_draftScheduleMonitorId);
                // An unknown monitor id aborts, and so does a schedule that is already enabled, so
                // an existing schedule is never overwritten.
                if (_draftScheduleMonitorId is not null && profile is null)
                {
                    return;
                }
                if (profile is null)
                {
                    if (_settings.GlobalScheduleEnabled)
                    {
                        return;
                    }
                    _settings.GlobalScheduleStart = _scheduleStart;
                    _settings.GlobalScheduleEnd = _scheduleEnd;
                    _settings.GlobalScheduleUseSolar = _draftUseSolar;
                    _settings.GlobalScheduleStartOffsetMinutes = _draftStartOffsetMinutes;
                    _settings.GlobalScheduleEndOffsetMinutes = _draftEndOffsetMinutes;
                    _settings.GlobalScheduledBrightness = _draftPreviewBrightness;
                    _settings.GlobalScheduleEnabled = true;
                }
                else
                {
                    if (profile.ScheduleEnabled)
                    {
                        return;
                    }
                    profile.ScheduleStart = _scheduleStart;
                    profile.ScheduleEnd = _scheduleEnd;
                    profile.ScheduleUseSolar = _draftUseSolar;
                    profile.ScheduleStartOffsetMinutes = _draftStartOffsetMinutes;
                    profile.ScheduleEndOffsetMinutes = _draftEndOffsetMinutes;
                    profile.ScheduledBrightness = _draftPreviewBrightness;
                    profile.ScheduleEnabled = true;
                }
                break;
            case AutomationRuleKind.Application:
                if (_applicationDraftTrigger is not { } applicationTrigger || _draftPresetId is not { } applicationPresetId)
                {
                    return;
                }
                // A duplicate trigger aborts even when the draft notice was not shown.
                if (IsDuplicateApplicationTrigger(applicationTrigger))
                {
                    return;
                }
                _settings.Automations.Add(new Automation
                {
                    Trigger = WithMatchMode(applicationTrigger, applicationTrigger.MatchMode),
                    PresetId = applicationPresetId
                });
                break;
        }

        // Schedules and idle dimming have fixed keys. Every other kind is selected after the
        // rebuild as the last row of its kind.
        preferredKey = kind switch
        {
            AutomationRuleKind.Schedule => _draftScheduleMonitorId is null ? "schedule" : $"schedule:{_draftScheduleMonitorId}",
            AutomationRuleKind.Idle => "idle",
            _ => null
        };

        // Draft mode ends before the rebuild; otherwise selecting the preferred row would cancel
        // the draft through the SelectedRow setter.
        IsDraft = false;
        _draftKind = null;
        _applicationDraftTrigger = null;
        Rebuild(preferredKey);
        if (preferredKey is null)
        {
            // Select the rule that was just added.
            SelectedRow = Rows.LastOrDefault(row => row.Kind == kind);
        }
        // The host is told only after the rows reflect the new rule.
        _settingsMutated();
    }

    private void CancelDraft()
    {
        if (!IsDraft)
        {
            return;
        }

        IsDraft = false;
        _draftKind = null;
        _draftPresetId = null;
        _draftDisplaySetSignature = string.Empty;
        _applicationDraftTrigger = null;
        // Idle targets exist only for the idle editor, so they are cleared along with the draft.
        IdleTargets.Clear();
        SelectedRow = null;
        RaiseDraftPropertiesChanged();
    }

    private void DeleteSelectedRule()
    {
        // Needs a saved selection and the delete confirmation.
        if (SelectedRow is not { } row || IsDraft || !_confirmDelete(row))
        {
            return;
        }
        // A null list is created so the removals below can run.
        _settings.Automations ??= [];

        switch (row.Kind)
        {
            case AutomationRuleKind.Battery or AutomationRuleKind.AcPower or AutomationRuleKind.LowBattery or AutomationRuleKind.SessionLock or AutomationRuleKind.SessionUnlock or AutomationRuleKind.Resume:
                // Removes every rule of that event kind, including earlier duplicates that had no
                // row.
                _settings.Automations.RemoveAll(automation => TriggerMatchesKind(automation.Trigger, row.Kind));
                break;
            // Display-set and application rows remove only their own rule instance, and the rule's
            // cached path check is dropped.
            case AutomationRuleKind.DisplaySet or AutomationRuleKind.Application:
                if (row.Automation is not null)
                {
                    _settings.Automations.Remove(row.Automation);
                }
                if (row.Automation is not null)
                {
                    _applicationPathExistenceCache.Remove(row.Automation.Id);
                }
                break;
            case AutomationRuleKind.Idle:
                // Only disables idle dimming. Its settings stay, so a later idle draft starts from
                // them.
                _settings.IdleDimmingEnabled = false;
                break;
            case AutomationRuleKind.Schedule:
                // A schedule is only disabled, keeping its times and brightness for a later draft.
                if (row.MonitorProfile is { } profile)
                {
                    profile.ScheduleEnabled = false;
                }
                else
                {
                    _settings.GlobalScheduleEnabled = false;
                }
                break;
        }
        // Cleared first so the rebuild does not try to reselect the deleted row.
        SelectedRow = null;
        MutateSettingsAndRebuild();
    }

    private bool AskDeletion(AutomationRowViewModel row)
    {
        var body = string.Format(Strings.AutomationsConfirmDeleteRuleBodyFormat, row.Subject);
        // Names the preset only when it still exists.
        if (row.Automation?.PresetId is { } presetId
            && _settings.Presets.FirstOrDefault(preset => preset.Id == presetId) is { } preset)
        {
            body = string.Format(Strings.AutomationsConfirmDeleteRuleBodyWithPresetFormat, row.Subject, preset.Name);
        }
        // Idle and schedule rules say that presets are kept.
        if (row.Kind is AutomationRuleKind.Idle or AutomationRuleKind.Schedule)
        {
            body += " " + Strings.AutomationsConfirmDeleteRulePresetsKept;
        }
        return ConfirmDialogWindow.Ask(Strings.AutomationsConfirmDeleteRuleTitle, body, Strings.AutomationsConfirmDeleteAction, Strings.ButtonCancel, false);
    }

    /// <summary>
    /// Mirrors the availability in CreateTypeOptions: one rule per event kind, display sets need an
    /// unused preset, idle and each schedule target exist at most once, and applications need any
    /// preset.
    /// </summary>
    private bool IsCreatableType(AutomationRuleKind kind, string? scheduleMonitorId) => kind switch
    {
        AutomationRuleKind.Battery or AutomationRuleKind.AcPower or AutomationRuleKind.LowBattery or AutomationRuleKind.SessionLock or AutomationRuleKind.SessionUnlock or AutomationRuleKind.Resume =>
            _settings.Presets.Count > 0 && !_settings.Automations.Any(automation => TriggerMatchesKind(automation.Trigger, kind)),
        AutomationRuleKind.DisplaySet => _settings.Presets.Any(UnusedDisplaySetPreset),
        AutomationRuleKind.Idle => !_settings.IdleDimmingEnabled,
        AutomationRuleKind.Schedule => scheduleMonitorId is null ? !_settings.GlobalScheduleEnabled : FindMonitor(scheduleMonitorId) is { } profile && !profile.ScheduleEnabled,
        AutomationRuleKind.Application => _settings.Presets.Count > 0,
        _ => false
    };

    /// <summary>
    /// An event kind holds one rule and needs a preset to apply, matching IsCreatableType.
    /// </summary>
    private void AddEventOption<TTrigger>(List<AutomationTypeOptionViewModel> options, AutomationRuleKind kind, string name, string hint, bool hasPresets)
        where TTrigger : AutomationTrigger
    {
        var exists = _settings.Automations?.Any(automation => automation.Trigger is TTrigger) == true;
        var reason = exists ? Strings.AutomationsTypeAlreadyAdded : hasPresets ? string.Empty : Strings.AutomationsNeedPresetReason;
        options.Add(Option(kind, name, hint, hasPresets && !exists, reason, needsPreset: !hasPresets && !exists));
    }

    private static AutomationTypeOptionViewModel Option(AutomationRuleKind kind, string name, string hint, bool isAvailable, string unavailableReason, bool needsPreset = false) => new()
    {
        Kind = kind,
        Name = name,
        Hint = hint,
        IsAvailable = isAvailable,
        UnavailableReason = unavailableReason,
        NeedsPreset = needsPreset
    };

    /// <summary>
    /// Rebuilds first so the rows already show the change when the host reacts to the callback.
    /// </summary>
    private void MutateSettingsAndRebuild(string? preferredKey = null)
    {
        Rebuild(preferredKey);
        _settingsMutated();
    }

    /// <summary>
    /// Re-announces every property that depends on the selection or the draft mode, then refreshes
    /// each command's CanExecute.
    /// </summary>
    private void RaiseEditorPropertiesChanged()
    {
        Raise(nameof(IsExisting));
        Raise(nameof(IsEmpty));
        Raise(nameof(HasSelection));
        Raise(nameof(EditorKind));
        Raise(nameof(EditorTitle));
        Raise(nameof(ShowSelectionHint));
        Raise(nameof(IsEventEditor));
        Raise(nameof(IsLowBatteryEditor));
        Raise(nameof(IsDisplaySetEditor));
        Raise(nameof(IsScheduleEditor));
        Raise(nameof(IsIdleEditor));
        Raise(nameof(HasProblem));
        Raise(nameof(ProblemTitle));
        Raise(nameof(ProblemBody));
        Raise(nameof(ProblemRepairHint));
        Raise(nameof(HasProblemRepairHint));
        Raise(nameof(ShowRuleEndRestoreAll));
        Raise(nameof(IsApplicationEditor));
        Raise(nameof(ShowsSimplePresetPicker));
        Raise(nameof(PresetPickerLabel));
        Raise(nameof(IsSelectedScheduleActive));
        Raise(nameof(ScheduleActiveBody));
        Raise(nameof(EventExplanation));
        Raise(nameof(CanToggleRuleEnabled));
        Raise(nameof(IsSelectedRuleEnabled));
        Raise(nameof(IsScheduleStartValid));
        Raise(nameof(IsScheduleEndValid));
        DeleteRuleCommand?.RaiseCanExecuteChanged();
        CancelDraftCommand?.RaiseCanExecuteChanged();
        CaptureDisplaySetCommand?.RaiseCanExecuteChanged();
        ClearDisplaySetCommand?.RaiseCanExecuteChanged();
        RaiseApplicationPropertiesChanged();
    }

    /// <summary>
    /// Re-announces the editor values that come from draft fields or from the selected rule, so the
    /// form shows the current source after a switch.
    /// </summary>
    private void RaiseDraftPropertiesChanged()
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
        Raise(nameof(HasScheduleStartError));
        Raise(nameof(HasScheduleEndError));
        Raise(nameof(ScheduleStartError));
        Raise(nameof(ScheduleEndError));
        Raise(nameof(IsGlobalSchedule));
        Raise(nameof(ScheduleTargetName));
        RaiseScheduleSourcePropertiesChanged();
        Raise(nameof(DisplaySetSignature));
        Raise(nameof(HasDisplaySetSignature));
        Raise(nameof(DisplaySetNames));
        Raise(nameof(DisplaySetEditorSummary));
        Raise(nameof(CanCaptureDisplaySet));
        Raise(nameof(CaptureUnavailableReason));
        RaiseApplicationPropertiesChanged();
    }

    /// <summary>
    /// Announces the solar, city, coordinate and offset properties together, because each changes
    /// the others' displayed values and the preview.
    /// </summary>
    private void RaiseScheduleSourcePropertiesChanged()
    {
        Raise(nameof(ScheduleUseSolar));
        Raise(nameof(ScheduleUseFixed));
        Raise(nameof(SelectedSolarCity));
        Raise(nameof(SolarLatitudeText));
        Raise(nameof(SolarLongitudeText));
        Raise(nameof(HasValidSolarCoordinates));
        Raise(nameof(ScheduleStartOffsetMinutes));
        Raise(nameof(ScheduleEndOffsetMinutes));
        Raise(nameof(SolarTodayPreview));
    }

    private static bool TryParseBoundedDouble(string? value, double min, double max, out double result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Commas become dots and the invariant culture parses the text, so "48,85" reads as 48.85.
        // Grouped text such as "1,234.5" becomes "1.234.5" and fails. NaN and infinities are
        // rejected, and the range is inclusive.
        return double.TryParse(
                   value.Trim().Replace(',', '.'),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out result)
            && double.IsFinite(result)
            && result >= min
            && result <= max;
    }

    /// <summary>
    /// Re-announces every application-editor property and its commands, since nearly all of them
    /// depend on the current trigger, the preset and the active state.
    /// </summary>
    private void RaiseApplicationPropertiesChanged()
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
    /// Announces the property and refreshes the command, so both the bound state and the button
    /// follow.
    /// </summary>
    /// <summary>
    /// True when the open draft holds what its kind needs: a preset for event, display-set and
    /// application rules, a captured display set, a valid idle timeout, valid schedule times (or
    /// coordinates for a solar schedule), and an application that no other rule claims.
    /// ConfirmDraft still refuses a rule that exists meanwhile.
    /// </summary>
    public bool CanConfirmDraft => IsDraft && _draftKind switch
    {
        AutomationRuleKind.Battery or AutomationRuleKind.AcPower or AutomationRuleKind.LowBattery
            or AutomationRuleKind.SessionLock or AutomationRuleKind.SessionUnlock or AutomationRuleKind.Resume => _draftPresetId is not null,
        AutomationRuleKind.DisplaySet => _draftPresetId is not null && HasDisplaySetSignature,
        AutomationRuleKind.Idle => IsIdleTimeoutValid,
        AutomationRuleKind.Schedule => _draftUseSolar ? HasValidSolarCoordinates : IsScheduleStartValid && IsScheduleEndValid,
        AutomationRuleKind.Application => _applicationDraftTrigger is { } trigger && _draftPresetId is not null
            && !IsDuplicateApplicationTrigger(trigger),
        _ => false,
    };

    private void RaiseCanConfirmDraftChanged()
    {
        Raise(nameof(CanConfirmDraft));
        ConfirmDraftCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Parses an integer in the current culture and accepts only positive values, so "0" and "-3"
    /// fail.
    /// </summary>
    private static bool TryGetCompleteNumber(string? value, out int result)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out result) && result > 0;

    /// <summary>
    /// True when any display-set rule uses the preset; a null Automations list means no rule does.
    /// </summary>
    private bool IsPresetUsedByDisplaySet(Guid presetId)
        => (_settings.Automations ?? []).Any(automation =>
            automation.Trigger is DisplaySetAutomationTrigger
            && automation.PresetId == presetId);

    /// <summary>
    /// Matches stable ids ignoring case. A null id, or no match, gives null.
    /// </summary>
    private MonitorProfile? FindMonitor(string? monitorStableId)
        => monitorStableId is null
            ? null
            : (_settings.Monitors ?? []).FirstOrDefault(monitor => string.Equals(monitor.StableId, monitorStableId, StringComparison.OrdinalIgnoreCase));

    private string MonitorName(string? monitorStableId)
        => FindMonitor(monitorStableId) is { } profile ? MonitorName(profile) : Strings.AutomationsAllMonitorsLabel;

    /// <summary>
    /// Uses the first name present: custom name, last known friendly name, product code,
    /// manufacturer, then the unknown-monitor label.
    /// </summary>
    private string MonitorName(MonitorProfile profile)
        => profile.CustomName ?? profile.LastKnownFriendlyName ?? profile.ProductCode ?? profile.Manufacturer ?? Strings.AutomationsUnknownMonitorName;

    private string DisplaySignatureText(string? signature)
    {
        // A blank signature shows the generic monitor-set name.
        if (string.IsNullOrWhiteSpace(signature))
        {
            return Strings.AutomationsTypeMonitorSetName;
        }

        var profilesById = (_settings.Monitors ?? []).ToDictionary(monitor => monitor.StableId, StringComparer.OrdinalIgnoreCase);
        // Each id becomes its monitor's name, or the unknown label when no profile has that id.
        // For example, "A|B" with only A known as "Left" gives "Left" and the unknown label joined
        // by the separator.
        var names = signature.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(id => profilesById.TryGetValue(id, out var profile) ? MonitorName(profile) : Strings.AutomationsUnknownMonitorName);
        var text = string.Join(Strings.AutomationsMonitorNameSeparator, names);
        return string.IsNullOrWhiteSpace(text) ? Strings.AutomationsTypeMonitorSetName : text;
    }

    /// <summary>
    /// Lists the kinds allowed only once. Display-set and application triggers are absent because
    /// many rules of those kinds can exist.
    /// </summary>
    private static bool IsEventTrigger(AutomationTrigger? trigger)
        => trigger is BatteryAutomationTrigger
            or AcPowerAutomationTrigger
            or LowBatteryAutomationTrigger
            or SessionLockAutomationTrigger
            or SessionUnlockAutomationTrigger
            or ResumeAutomationTrigger;

    private static bool TriggerMatchesKind(AutomationTrigger? trigger, AutomationRuleKind kind)
        => TriggerKind(trigger) == kind;

    /// <summary>
    /// Schedule and idle rules have no trigger type, because they live in settings flags, so no
    /// trigger maps to them.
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
    /// Builds an empty trigger for a kind; Application, Schedule and Idle throw because they have
    /// no trigger created here.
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

    private static string EventTitle(AutomationRuleKind kind) => kind switch
    {
        AutomationRuleKind.Battery => Strings.AutomationsTypeBatteryName,
        AutomationRuleKind.AcPower => Strings.AutomationsTypeAcPowerName,
        AutomationRuleKind.LowBattery => Strings.AutomationsTypeLowBatteryName,
        AutomationRuleKind.SessionLock => Strings.AutomationsTypeLockName,
        AutomationRuleKind.SessionUnlock => Strings.AutomationsTypeUnlockName,
        AutomationRuleKind.Resume => Strings.AutomationsTypeWakeName,
        AutomationRuleKind.DisplaySet => Strings.AutomationsTypeMonitorSetName,
        AutomationRuleKind.Schedule => Strings.AutomationsTypeScheduleName,
        AutomationRuleKind.Idle => Strings.AutomationsTypeIdleName,
        _ => Strings.AutomationsTypeUnknownName
    };

    private bool IsSelectedSolarCity(SolarCityPreset preset)
        => !string.IsNullOrWhiteSpace(_settings.SolarLocationName)
           && string.Equals(preset.Name, _settings.SolarLocationName, StringComparison.OrdinalIgnoreCase);

    private bool UnusedDisplaySetPreset(Preset preset) => !IsPresetUsedByDisplaySet(preset.Id);

    private ScheduleTargetOption TargetOption(MonitorProfile profile)
        => new(profile.StableId, MonitorName(profile), IsAvailable: !profile.ScheduleEnabled, UnavailableReason: profile.ScheduleEnabled ? Strings.AutomationsTypeAlreadyAdded : string.Empty);

    private void ActiveRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // Each tick re-reads the layer controller's active layer and updates the application rows.
        RefreshActiveStates();
    }

    /// <summary>Formats of the editor texts: coordinates without exponent, schedule times as stored.</summary>
    private static class FormatCode
    {
        public const string Double = "0.######";
        public const string TimeSeconds = "HH:mm";
    }
}
