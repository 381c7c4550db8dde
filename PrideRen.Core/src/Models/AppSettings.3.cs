/*
 * Holds the application's persisted settings as a mutable object that System.Text.Json reads and
 * writes, with defaults supplied by property initializers. Properties prefixed Legacy are bound to
 * older JSON key names and are left out of the output whenever they are null. CopyFrom overwrites
 * this instance from another one, except Version, which it leaves unchanged. It also nulls every
 * legacy value, both on the settings and on each preset. Lists are copied as references, so after
 * the call both instances point at the same Automations, HotkeyBindings, Monitors and Presets
 * lists.
 */
namespace PrideRen.Core.Models;

using System.Text.Json.Serialization;

public sealed class AppSettings
{
    /// <summary>
    /// A freshly constructed instance starts at 19, the same value as CurrentVersion.
    /// </summary>
    public int Version { get; set; } = 19;
    /// <summary>
    /// Being a const, this is not a serialized property and never appears in the JSON.
    /// </summary>
    public const int CurrentVersion = 19;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }

    /// <remarks>
    /// Backward-compatible with the 1.0 field names: pre-migration JSON carried one shared slot
    /// for each reaction.
    /// </remarks>
    [JsonPropertyName("BatteryPresetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyBatteryPresetId { get; set; }
    /// <summary>
    /// Each legacy property follows the same pattern: it is read from its old key, and once set to
    /// null it is omitted on the next write, so clearing it removes the key from the file.
    /// </summary>
    [JsonPropertyName("AcPowerPresetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyAcPowerPresetId { get; set; }
    [JsonPropertyName("LowBatteryThresholdPercent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LegacyLowBatteryThresholdPercent { get; set; }
    [JsonPropertyName("LowBatteryPresetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyLowBatteryPresetId { get; set; }
    [JsonPropertyName("SessionLockPresetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacySessionLockPresetId { get; set; }
    [JsonPropertyName("SessionUnlockPresetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacySessionUnlockPresetId { get; set; }
    [JsonPropertyName("ResumePresetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyResumePresetId { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public List<Automation> Automations { get; set; } = [];
    public AppTheme Theme { get; set; }
    public AppLanguage Language { get; set; }
    public bool RestoreBrightnessAtStartup { get; set; }
    public bool ShowDisplayScaleControl { get; set; }
    public bool ShowRefreshRateControl { get; set; }
    public bool ShowResolutionControl { get; set; }
    public bool ShowPowerControl { get; set; }
    public bool ShowSaturationControl { get; set; }
    /// <summary>
    /// This one, ShowWindowsTopologyControl and CheckForUpdatesAutomatically default to true, while
    /// the other Show flags default to false.
    /// </summary>
    public bool ShowSetPrimaryControl { get; set; } = true;
    public bool ShowWindowsThemeToggle { get; set; }
    public bool ShowHdrControl { get; set; }
    public bool ShowWindowsTopologyControl { get; set; } = true;
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public string? SkippedUpdateVersion { get; set; }
    public bool IdleDimmingEnabled { get; set; }
    public bool IdleFullscreenIsActivity { get; set; }
    public bool IdleMediaIsActivity { get; set; }
    /// <summary>
    /// Defaults to 10 minutes.
    /// </summary>
    public int IdleTimeoutMinutes { get; set; } = 10;
    public uint IdleBrightness { get; set; }
    public bool GlobalScheduleEnabled { get; set; }
    /// <summary>
    /// The start and end are stored as text. The defaults, 20:00 to 07:00, span midnight.
    /// </summary>
    public string GlobalScheduleStart { get; set; } = "20:00";
    public string GlobalScheduleEnd { get; set; } = "07:00";
    public uint GlobalScheduledBrightness { get; set; } = 25;
    public bool PreventSystemSleep { get; set; }
    /// <summary>
    /// Null means no end time is stored alongside PreventSystemSleep.
    /// </summary>
    public DateTimeOffset? PreventSystemSleepUntilUtc { get; set; }
    public List<HotkeyBinding> HotkeyBindings { get; set; } = [];
    /// <remarks>
    /// Backward-compatible with the 1.0 fields — same shared-slot rationale as the
    /// legacy <c>*PresetId</c> fields above. <see cref="CopyFrom"/> clears them so a copied
    /// settings snapshot doesn't retain leftover 1.0 data.
    /// </remarks>
    [JsonPropertyName("BrightnessUpHotkey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyBrightnessUpHotkey { get; set; }
    [JsonPropertyName("BrightnessDownHotkey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyBrightnessDownHotkey { get; set; }
    [JsonPropertyName("ToggleWindowHotkey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyToggleWindowHotkey { get; set; }
    /// <summary>
    /// Defaults to 5, the brightness change applied per hotkey press.
    /// </summary>
    public int HotkeyBrightnessStep { get; set; } = 5;
    public bool ShowOsd { get; set; } = true;
    /// <summary>
    /// Defaults are 150 ms here and 5000 ms for CommandTimeoutMilliseconds.
    /// </summary>
    public int CommandDelayMilliseconds { get; set; } = 150;
    public int CommandTimeoutMilliseconds { get; set; } = 5000;
    public List<MonitorProfile> Monitors { get; set; } = [];
    public List<Preset> Presets { get; set; } = [];

    /// <summary>
    /// Copies field by field, so any new property must be added here or it will keep its previous
    /// value after a copy.
    /// </summary>
    public void CopyFrom(AppSettings other)
    {
        StartWithWindows = other.StartWithWindows;
        StartMinimized = other.StartMinimized;
        PreventSystemSleep = other.PreventSystemSleep;
        PreventSystemSleepUntilUtc = other.PreventSystemSleepUntilUtc;
        // Clear legacy fields — this is how the app snapshots settings for rollback on failure,
        // and we don't want a snapshot to carry leftover 1.0 reaction/hotkey values forward.
        LegacyBatteryPresetId = null;
        LegacyAcPowerPresetId = null;
        LegacyLowBatteryThresholdPercent = null;
        LegacyLowBatteryPresetId = null;
        LegacySessionLockPresetId = null;
        LegacySessionUnlockPresetId = null;
        LegacyResumePresetId = null;
        // A null list on the source becomes a new empty list here, so this instance never ends up
        // holding null for Automations.
        Automations = other.Automations ?? [];
        Theme = other.Theme;
        Language = other.Language;
        RestoreBrightnessAtStartup = other.RestoreBrightnessAtStartup;
        ShowDisplayScaleControl = other.ShowDisplayScaleControl;
        ShowRefreshRateControl = other.ShowRefreshRateControl;
        ShowResolutionControl = other.ShowResolutionControl;
        ShowPowerControl = other.ShowPowerControl;
        ShowSaturationControl = other.ShowSaturationControl;
        ShowSetPrimaryControl = other.ShowSetPrimaryControl;
        ShowWindowsThemeToggle = other.ShowWindowsThemeToggle;
        ShowHdrControl = other.ShowHdrControl;
        ShowWindowsTopologyControl = other.ShowWindowsTopologyControl;
        CheckForUpdatesAutomatically = other.CheckForUpdatesAutomatically;
        SkippedUpdateVersion = other.SkippedUpdateVersion;
        IdleDimmingEnabled = other.IdleDimmingEnabled;
        IdleFullscreenIsActivity = other.IdleFullscreenIsActivity;
        IdleMediaIsActivity = other.IdleMediaIsActivity;
        IdleTimeoutMinutes = other.IdleTimeoutMinutes;
        IdleBrightness = other.IdleBrightness;
        GlobalScheduleEnabled = other.GlobalScheduleEnabled;
        GlobalScheduleStart = other.GlobalScheduleStart;
        GlobalScheduleEnd = other.GlobalScheduleEnd;
        GlobalScheduledBrightness = other.GlobalScheduledBrightness;
        LegacyBrightnessUpHotkey = null;
        LegacyBrightnessDownHotkey = null;
        LegacyToggleWindowHotkey = null;
        HotkeyBindings = other.HotkeyBindings ?? [];
        HotkeyBrightnessStep = other.HotkeyBrightnessStep;
        ShowOsd = other.ShowOsd;
        CommandDelayMilliseconds = other.CommandDelayMilliseconds;
        CommandTimeoutMilliseconds = other.CommandTimeoutMilliseconds;
        // Unlike Automations and HotkeyBindings, Monitors and Presets get no empty-list fallback,
        // so a null on the source is copied as null.
        Monitors = other.Monitors;
        Presets = other.Presets;
        // Clear preset-level legacy hotkeys — same rationale as the settings-level legacy fields
        // above: this method doubles as a snapshot/restore path for failed saves.
        foreach (var p in Presets ?? [])
        {
            p.LegacyHotkey = null;
            p.LegacyAutoApplyTopologySignature = null;
        }
    }
}
