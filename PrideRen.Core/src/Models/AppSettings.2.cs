/*
 * Holds the user settings that System.Text.Json reads and writes, including old top-level keys
 * that are kept only so they can still be read. CopyFrom moves another instance's values into this
 * one in place. It copies the current fields and caps the two percent values at 100. It clears
 * every legacy field on this object, so the WhenWritingNull rule leaves them out of the next
 * write, and strips legacy values from each preset in the copied list. Version is not part of the
 * copy and keeps whatever this instance already holds.
 */
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Schema number that Version gets by default. A deserialized file with no Version key keeps
    /// this value, because the initializer runs before the JSON properties are set.
    /// </summary>
    public const int CurrentVersion = 19;

    public int Version { get; set; } = CurrentVersion;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool PreventSystemSleep { get; set; }
    public DateTimeOffset? PreventSystemSleepUntilUtc { get; set; }

    // Read so older settings can be migrated into Automations; no longer written.
    [JsonPropertyName("BatteryPresetId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyBatteryPresetId { get; set; }

    /// <summary>
    /// Same pattern as the key above: JsonPropertyName still reads the old top-level key, and
    /// WhenWritingNull drops it from the output once the value is null.
    /// </summary>
    [JsonPropertyName("AcPowerPresetId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyAcPowerPresetId { get; set; }

    [JsonPropertyName("LowBatteryThresholdPercent")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LegacyLowBatteryThresholdPercent { get; set; }

    [JsonPropertyName("LowBatteryPresetId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyLowBatteryPresetId { get; set; }

    [JsonPropertyName("SessionLockPresetId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacySessionLockPresetId { get; set; }

    [JsonPropertyName("SessionUnlockPresetId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacySessionUnlockPresetId { get; set; }

    [JsonPropertyName("ResumePresetId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LegacyResumePresetId { get; set; }

    /// <summary>
    /// Each new instance gets its own empty list. A JSON null for this key still sets it to null,
    /// which is why CopyFrom guards it with ?? [].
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
    public bool ShowGammaControl { get; set; }
    /// <summary>
    /// Set-primary, topology, Chill and Focus controls default to shown. The other Show...Control
    /// flags default to false.
    /// </summary>
    public bool ShowSetPrimaryControl { get; set; } = true;
    public bool ShowHdrControl { get; set; }
    public bool ShowWindowsTopologyControl { get; set; } = true;
    public bool ShowChillControl { get; set; } = true;
    /// <summary>Dim level used by Chill, in percent.</summary>
    public uint ChillBrightnessPercent { get; set; }
    public bool ShowFocusControl { get; set; } = true;
    /// <summary>
    /// Percent dim level for Focus, which CopyFrom caps at 100. ChillBrightnessPercent has no
    /// initializer and starts at 0.
    /// </summary>
    public uint FocusBrightnessPercent { get; set; } = 10;
    public bool FocusFollowCursor { get; set; } = true;
    public bool RelativeBrightnessSync { get; set; } = true;
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public bool SendAnonymousUsageStats { get; set; } = true;
    // UTC day and week of the last anonymous heartbeat.
    public string? LastAnonymousHeartbeatDateUtc { get; set; }
    public string? LastAnonymousHeartbeatWeekUtc { get; set; }
    // UTC month and app version of the last anonymous heartbeat.
    public string? LastAnonymousHeartbeatMonthUtc { get; set; }
    public string? LastAnonymousHeartbeatVersion { get; set; }
    /// <summary>An update version the user chose to skip.</summary>
    public string? SkippedUpdateVersion { get; set; }
    /// <summary>
    /// Base address of the update host (its manifest and the anonymous heartbeat); without it no
    /// update check or heartbeat reaches the network.
    /// </summary>
    public string? UpdateServerUrl { get; set; }

    public bool IdleDimmingEnabled { get; set; }
    public bool IdleDimmingPaused { get; set; }
    public bool IdleFullscreenIsActivity { get; set; }
    public bool IdleMediaIsActivity { get; set; }
    public int IdleTimeoutMinutes { get; set; } = 10;
    public uint IdleBrightness { get; set; }
    public bool GlobalScheduleEnabled { get; set; }
    public bool GlobalSchedulePaused { get; set; }
    public bool GlobalScheduleUseSolar { get; set; }
    public int GlobalScheduleStartOffsetMinutes { get; set; }
    public int GlobalScheduleEndOffsetMinutes { get; set; }
    public double? SolarLatitude { get; set; }
    public double? SolarLongitude { get; set; }
    public string? SolarLocationName { get; set; }
    /// <summary>
    /// Start and end times are stored as text. The defaults run from evening to the next morning,
    /// so the default window crosses midnight.
    /// </summary>
    public string GlobalScheduleStart { get; set; } = "20:00";
    public string GlobalScheduleEnd { get; set; } = "07:00";
    public uint GlobalScheduledBrightness { get; set; } = 25;
    /// <summary>
    /// Old single-hotkey keys, read under their former names. CopyFrom sets them to null, so the
    /// next write keeps HotkeyBindings and drops these keys.
    /// </summary>
    [JsonPropertyName("BrightnessUpHotkey")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyBrightnessUpHotkey { get; set; }
    [JsonPropertyName("BrightnessDownHotkey")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyBrightnessDownHotkey { get; set; }
    [JsonPropertyName("ToggleWindowHotkey")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyToggleWindowHotkey { get; set; }
    public List<HotkeyBinding> HotkeyBindings { get; set; } = [];

    // The monitor and the raw input code the KVM hotkey switches to.
    public string? KvmHotkeyMonitorId { get; set; }
    /// <summary>
    /// Null when no target input is set; a byte limits the code to 0–255.
    /// </summary>
    public byte? KvmHotkeyTargetInputCode { get; set; }
    public int HotkeyBrightnessStep { get; set; } = 5;
    public bool ShowOsd { get; set; } = true;
    public int CommandDelayMilliseconds { get; set; } = 150;
    public int CommandTimeoutMilliseconds { get; set; } = 5000;
    public List<MonitorProfile> Monitors { get; set; } = [];
    public List<Preset> Presets { get; set; } = [];
    public Guid? StartupPresetId { get; set; }

    /// <summary>
    /// Overwrites this instance field by field instead of replacing the object, so code holding
    /// this reference sees the new values. Monitors and Presets are taken by reference, not copied,
    /// and have no null guard like Automations and HotkeyBindings do. Later changes to either list
    /// are therefore seen by both objects.
    /// </summary>
    public void CopyFrom(AppSettings other)
    {
        StartWithWindows = other.StartWithWindows;
        StartMinimized = other.StartMinimized;
        PreventSystemSleep = other.PreventSystemSleep;
        PreventSystemSleepUntilUtc = other.PreventSystemSleepUntilUtc;
        // Legacy fields are set to null rather than copied. Any value still needed from them must
        // be read before CopyFrom runs, because afterwards this object no longer carries them and
        // serialization leaves them out.
        LegacyBatteryPresetId = null;
        LegacyAcPowerPresetId = null;
        LegacyLowBatteryThresholdPercent = null;
        LegacyLowBatteryPresetId = null;
        LegacySessionLockPresetId = null;
        LegacySessionUnlockPresetId = null;
        LegacyResumePresetId = null;
        // A null list in other becomes a fresh empty list here.
        Automations = other.Automations ?? [];
        Theme = other.Theme;
        Language = other.Language;
        RestoreBrightnessAtStartup = other.RestoreBrightnessAtStartup;
        ShowDisplayScaleControl = other.ShowDisplayScaleControl;
        ShowRefreshRateControl = other.ShowRefreshRateControl;
        ShowResolutionControl = other.ShowResolutionControl;
        ShowPowerControl = other.ShowPowerControl;
        ShowSaturationControl = other.ShowSaturationControl;
        ShowGammaControl = other.ShowGammaControl;
        ShowSetPrimaryControl = other.ShowSetPrimaryControl;
        ShowHdrControl = other.ShowHdrControl;
        ShowWindowsTopologyControl = other.ShowWindowsTopologyControl;
        ShowChillControl = other.ShowChillControl;
        // Caps the value at 100; the uint type already rules out negatives. Example: 250 becomes
        // 100, and 40 stays 40.
        ChillBrightnessPercent = Math.Min(other.ChillBrightnessPercent, 100);
        ShowFocusControl = other.ShowFocusControl;
        FocusBrightnessPercent = Math.Min(other.FocusBrightnessPercent, 100);
        FocusFollowCursor = other.FocusFollowCursor;
        RelativeBrightnessSync = other.RelativeBrightnessSync;
        CheckForUpdatesAutomatically = other.CheckForUpdatesAutomatically;
        SendAnonymousUsageStats = other.SendAnonymousUsageStats;
        LastAnonymousHeartbeatDateUtc = other.LastAnonymousHeartbeatDateUtc;
        LastAnonymousHeartbeatWeekUtc = other.LastAnonymousHeartbeatWeekUtc;
        LastAnonymousHeartbeatMonthUtc = other.LastAnonymousHeartbeatMonthUtc;
        LastAnonymousHeartbeatVersion = other.LastAnonymousHeartbeatVersion;
        SkippedUpdateVersion = other.SkippedUpdateVersion;
        UpdateServerUrl = other.UpdateServerUrl;
        IdleDimmingEnabled = other.IdleDimmingEnabled;
        IdleDimmingPaused = other.IdleDimmingPaused;
        IdleFullscreenIsActivity = other.IdleFullscreenIsActivity;
        IdleMediaIsActivity = other.IdleMediaIsActivity;
        IdleTimeoutMinutes = other.IdleTimeoutMinutes;
        IdleBrightness = other.IdleBrightness;
        GlobalScheduleEnabled = other.GlobalScheduleEnabled;
        GlobalSchedulePaused = other.GlobalSchedulePaused;
        GlobalScheduleUseSolar = other.GlobalScheduleUseSolar;
        GlobalScheduleStartOffsetMinutes = other.GlobalScheduleStartOffsetMinutes;
        GlobalScheduleEndOffsetMinutes = other.GlobalScheduleEndOffsetMinutes;
        SolarLatitude = other.SolarLatitude;
        SolarLongitude = other.SolarLongitude;
        SolarLocationName = other.SolarLocationName;
        GlobalScheduleStart = other.GlobalScheduleStart;
        GlobalScheduleEnd = other.GlobalScheduleEnd;
        GlobalScheduledBrightness = other.GlobalScheduledBrightness;
        LegacyBrightnessUpHotkey = null;
        LegacyBrightnessDownHotkey = null;
        LegacyToggleWindowHotkey = null;
        HotkeyBindings = other.HotkeyBindings ?? [];
        KvmHotkeyMonitorId = other.KvmHotkeyMonitorId;
        KvmHotkeyTargetInputCode = other.KvmHotkeyTargetInputCode;
        HotkeyBrightnessStep = other.HotkeyBrightnessStep;
        ShowOsd = other.ShowOsd;
        CommandDelayMilliseconds = other.CommandDelayMilliseconds;
        CommandTimeoutMilliseconds = other.CommandTimeoutMilliseconds;
        Monitors = other.Monitors;
        Presets = other.Presets;
        StartupPresetId = other.StartupPresetId;
        // Presets is the same list object as other.Presets, so clearing these fields also changes
        // the preset objects that other holds. The ?? [] skips the loop when the list is null.
        foreach (var preset in Presets ?? [])
        {
            preset.LegacyHotkey = null;
            preset.LegacyAutoApplyTopologySignature = null;
        }
    }
}
