/*
 * Stores AppSettings as indented JSON at one path and keeps a ".bak" copy beside it. Load, save
 * and clear each wait on the same single-slot semaphore, so within one instance they never
 * overlap. Loading tries the main file, then the backup, then defaults, and records each file it
 * found but could not read. Loading and saving both refuse a version newer than this build reads,
 * then run migration and normalization in place: migration turns older flat fields into typed
 * assignment, automation and hotkey lists, and normalization fills null collections, removes
 * duplicates, clamps ranges and orders presets. Saving writes a unique temp file and swaps it in,
 * moving the previous file into the backup.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// The two typed enum converters come first and reject numeric values for PresetTransition and
    /// ApplicationMatchMode; the general converter after them writes every other enum as its name
    /// and, left at its defaults, still reads integers. System.Text.Json uses the first converter
    /// in the list that handles a type, so this order decides which rule applies. Property names
    /// are matched case-insensitively on read. The options are public so that exported and imported
    /// files use the same shape as the stored file.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter<PresetTransition>(namingPolicy: null, allowIntegerValues: false),
            new JsonStringEnumConverter<ApplicationMatchMode>(namingPolicy: null, allowIntegerValues: false),
            new JsonStringEnumConverter()
        }
    };

    private readonly string _settingsPath;
    /// <summary>
    /// One slot serializes the async operations of this instance only; another instance or process
    /// using the same path is not held back by it.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(initialCount: 1, maxCount: 1);

    public JsonSettingsStore(string? settingsPath = null)
    {
        // With no path given, the store uses settings.json in ProductInfo.DataDirectory.
        _settingsPath = settingsPath ?? Path.Combine(ProductInfo.DataDirectory, "settings.json");
    }

    public string SettingsPath => _settingsPath;

    /// <summary>Each settings file the last load found but could not read, with the reason.</summary>
    public IReadOnlyList<string> LastLoadDiagnostics { get; private set; } = [];

    /// <summary>
    /// The backup sits next to the main file, e.g. "settings.json" becomes "settings.json.bak".
    /// </summary>
    private string BackupPath => SettingsPath + ".bak";

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var diagnostics = new List<string>();
            // Each step falls through to the next when its file is missing, unreadable as JSON,
            // fails with an IOException, or holds the literal null. Example: main file corrupt and
            // backup fine gives the backup's settings, with one diagnostic naming the main path.
            // Other exceptions, such as UnauthorizedAccessException, are not caught by
            // LoadFromFileAsync and leave this method.
            AppSettings? settings = await LoadFromFileAsync(_settingsPath, diagnostics, cancellationToken).ConfigureAwait(false)
                ?? await LoadFromFileAsync(BackupPath, diagnostics, cancellationToken).ConfigureAwait(false)
                ?? new AppSettings();
            // The diagnostics are published before the version check, so they are set even when
            // the load then throws. A clean load replaces them with an empty list.
            LastLoadDiagnostics = diagnostics;

            // A newer file throws instead of falling back to the backup or to defaults, so
            // settings this build cannot read are never replaced by defaults on the next save.
            if (settings.Version > AppSettings.CurrentVersion)
            {
                throw new InvalidDataException(
                    $"This build cannot read the settings version {settings.Version}.");
            }

            // Migration runs first because it may add bindings and automations. Normalization then
            // fills any lists that are still null and checks those new entries along with the
            // rest.
            MigrateLegacySettings(settings);
            NormalizeSettings(settings);
            return settings;
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // The caller's object is changed in place by migration and normalization before it is
        // written, so after the call it holds the saved, normalized shape.
        ArgumentNullException.ThrowIfNull(settings);
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (settings.Version > AppSettings.CurrentVersion)
            {
                throw new InvalidDataException(
                    $"This build cannot read the settings version {settings.Version}.");
            }

            MigrateLegacySettings(settings);
            NormalizeSettings(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)
                ?? throw new InvalidOperationException("Settings path has no directory."));

            // The temp file sits in the same directory as the target, so the replace and move
            // below stay within one directory. The "N" format gives 32 hex digits with no hyphens,
            // so concurrent saves do not share a name.
            string tempPath = $"{_settingsPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                // CreateNew throws if the name already exists, so an unrelated file is never
                // overwritten. WriteThrough asks the OS to write through its cache.
                await using (FileStream stream = new(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.WriteThrough))
                {
                    await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken)
                        .ConfigureAwait(false);
                    // The explicit flush makes buffered JSON reach the file before the stream is
                    // disposed and the file is swapped in.
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                if (File.Exists(_settingsPath))
                {
                    // File.Replace puts the new file in place and moves the previous file to
                    // BackupPath in one call, so the backup holds the previous save, not this one.
                    File.Replace(tempPath, _settingsPath, BackupPath, ignoreMetadataErrors: true);
                }
                else
                {
                    // On a first save there is no previous file, so the backup becomes a copy of
                    // the new file and both hold the same content.
                    File.Move(tempPath, _settingsPath);
                    File.Copy(_settingsPath, BackupPath, overwrite: true);
                }
            }
            finally
            {
                // After a successful swap the temp file no longer exists. This deletes it only
                // when writing, serializing or swapping failed, including on cancellation.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Both files are removed, so a later load returns defaults instead of recovering the
            // deleted settings from the backup.
            if (File.Exists(_settingsPath))
            {
                File.Delete(_settingsPath);
            }

            if (File.Exists(BackupPath))
            {
                File.Delete(BackupPath);
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Reads settings from an exported file. The file is migrated and normalized like a loaded one
    /// unless its version is newer than this build reads (the caller refuses it); a file of an
    /// older version gives a warning naming that version. Malformed JSON throws JsonException.
    /// </summary>
    public static AppSettings? DeserializeSettings(string json, out IReadOnlyList<string> warnings)
    {
        // JSON that is the literal null deserializes to null, and no warning is made for it.
        var settings = JsonSerializer.Deserialize<AppSettings>(json, SerializerOptions);
        // A version below the current one gives exactly one warning of the form "Version 12". An
        // equal or newer version gives none.
        warnings = settings is not null && settings.Version < AppSettings.CurrentVersion
            ? [$"{nameof(AppSettings.Version)} {settings.Version}"]
            : [];
        // A newer version is returned unmigrated and unnormalized, so the caller must check
        // Version before using it. An equal version is still migrated, which clears any stray
        // legacy fields, and normalized.
        if (settings is not null && settings.Version <= AppSettings.CurrentVersion)
        {
            MigrateLegacySettings(settings);
            NormalizeSettings(settings);
        }

        return settings;
    }

    /// <summary>
    /// Imported settings never carry the consent to start applications: every window placement's
    /// launch-if-missing choice is cleared, so only the user turns it on again.
    /// </summary>
    public static void ClearImportedWindowLaunchConsent(AppSettings settings)
    {
        // Null preset or placement lists count as empty. The settings object is changed in place.
        foreach (var placement in (settings.Presets ?? []).SelectMany(preset => preset.WindowPlacements ?? []))
        {
            placement.LaunchIfMissing = false;
        }
    }

    /// <summary>
    /// Returns null for a missing file or a file whose JSON is the literal null. Cancellation is
    /// not caught here and reaches LoadAsync.
    /// </summary>
    private static async Task<AppSettings?> LoadFromFileAsync(string path, List<string> diagnostics, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using FileStream stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // Each message is prefixed with its path, so the two files' failures can be told apart
            // in LastLoadDiagnostics.
            diagnostics.Add($"{path}: {exception.Message}");
            return null;
        }
    }

    public static void MigrateLegacyGe2488hsInputs(AppSettings settings)
    {
        // Only files below version 12 are touched. The method reads Version itself, so
        // MigrateLegacySettings calls it before it raises Version.
        if (settings.Version >= 12)
        {
            return;
        }

        foreach (MonitorProfile monitor in settings.Monitors ?? [])
        {
            // A monitor that already has custom inputs keeps them, so this never overwrites inputs
            // the user set.
            if ((monitor.CustomInputs?.Count ?? 0) > 0)
            {
                continue;
            }

            // Both Manufacturer and ProductCode must match, ignoring case. Only then does the
            // monitor get the fixed list of three input sources below.
            if (!string.Equals(monitor.Manufacturer, "GBT", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(monitor.ProductCode, "50209", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            monitor.CustomInputs =
            [
                new InputSource(0x01, "HDMI 1", true),
                new InputSource(0x03, "USB-C", true),
                new InputSource(0x11, "DisplayPort Alt Mode", true)
            ];
        }
    }

    /// <summary>
    /// Converts older settings to the current schema in memory only. Loading never rewrites the
    /// user's file; the converted shape is written by the next save.
    /// </summary>
    public static void MigrateLegacySettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // This repeats the load and save check because the method is public and may be called on
        // its own.
        if (settings.Version > AppSettings.CurrentVersion)
        {
            throw new InvalidDataException($"This build cannot read the settings version {settings.Version}.");
        }

        // The version is kept before any change. Each stage below either converts old data (the
        // source is older) or only clears legacy fields (the source is new enough), so stray
        // legacy properties in a current file are neither used nor written back. Example: a
        // version 17 file keeps its preset assignments, has its legacy preset dictionaries
        // cleared, and has both its automations and its hotkeys converted.
        int sourceVersion = settings.Version;
        MigrateLegacyGe2488hsInputs(settings);
        MigrateLegacyRejectedInputsToSuggestions(settings);
        if (sourceVersion < 17)
        {
            MigrateLegacyPresetAssignments(settings);
        }
        else
        {
            DropLegacyPresetFeatureDictionaries(settings);
        }

        if (sourceVersion < 18)
        {
            MigrateLegacyAutomations(settings);
        }
        else
        {
            DropLegacyAutomationFields(settings);
        }

        if (sourceVersion < 19)
        {
            MigrateLegacyHotkeyBindings(settings);
        }
        else
        {
            DropLegacyHotkeyFields(settings);
        }

        // Every migrated object ends at version 19, whatever its source version was.
        settings.Version = 19;
    }

    private static void MigrateLegacyHotkeyBindings(AppSettings settings)
    {
        // Both lists are created first because the steps below add to them and MigrateGlobalHotkey
        // uses a null-forgiving access.
        settings.HotkeyBindings ??= [];
        settings.Automations ??= [];

        // The brightness hotkeys count as already migrated only when a binding passes the
        // HasExactAllConnectedTarget check, so running the migration again adds no duplicate.
        // Their new bindings target all connected displays.
        MigrateGlobalHotkey(
            settings,
            settings.LegacyBrightnessUpHotkey,
            static binding => HotkeyBindingSettings.HasExactAllConnectedTarget(binding),
            static () => new BrightnessUpHotkeyAction(),
            static () => new AllConnectedTarget());
        MigrateGlobalHotkey(
            settings,
            settings.LegacyBrightnessDownHotkey,
            static binding => HotkeyBindingSettings.HasExactAllConnectedTarget(binding),
            static () => new BrightnessDownHotkeyAction(),
            static () => new AllConnectedTarget());
        // No extra predicate is passed for toggle-window, and its binding is created with a null
        // target.
        MigrateGlobalHotkey(
            settings,
            settings.LegacyToggleWindowHotkey,
            predicate: null,
            static () => new ToggleWindowHotkeyAction(),
            static () => null);

        // Presets are visited in Order, so the new bindings and automations are appended in that
        // order.
        foreach (Preset preset in (settings.Presets ?? []).OrderBy(static preset => preset.Order))
        {
            // A preset's legacy hotkey becomes an apply-preset binding unless a binding for that
            // preset id already exists.
            if (!string.IsNullOrWhiteSpace(preset.LegacyHotkey) &&
                HotkeyBindingSettings.FindHotkeyBinding<ApplyPresetHotkeyAction>(
                    settings,
                    binding => ((ApplyPresetHotkeyAction)binding.Action).PresetId == preset.Id) is null)
            {
                settings.HotkeyBindings.Add(new HotkeyBinding
                {
                    Gesture = preset.LegacyHotkey,
                    Action = new ApplyPresetHotkeyAction { PresetId = preset.Id }
                });
            }

            // A legacy topology signature becomes a display-set automation for the preset unless
            // one already exists for it. Null automation entries are skipped by the ?. operator;
            // normalization rejects them later.
            if (!string.IsNullOrWhiteSpace(preset.LegacyAutoApplyTopologySignature) &&
                !settings.Automations.Any(automation =>
                    automation?.Trigger is DisplaySetAutomationTrigger trigger &&
                    automation.PresetId == preset.Id))
            {
                settings.Automations.Add(new Automation
                {
                    Trigger = new DisplaySetAutomationTrigger
                    {
                        Signature = preset.LegacyAutoApplyTopologySignature
                    },
                    PresetId = preset.Id
                });
            }
        }

        // The legacy fields are cleared after conversion so the next save does not write them
        // again.
        DropLegacyHotkeyFields(settings);
    }

    private static void MigrateGlobalHotkey<TAction>(
        AppSettings settings,
        string? gesture,
        Func<HotkeyBinding, bool>? predicate,
        Func<TAction> actionFactory,
        Func<DisplayTarget?> targetFactory)
        where TAction : HotkeyAction
    {
        // A blank gesture adds nothing. An existing binding of the same action type that passes
        // the predicate also adds nothing, which keeps the step idempotent.
        if (string.IsNullOrWhiteSpace(gesture) ||
            HotkeyBindingSettings.FindHotkeyBinding<TAction>(settings, predicate) is not null)
        {
            return;
        }

        settings.HotkeyBindings!.Add(new HotkeyBinding
        {
            Gesture = gesture,
            Action = actionFactory(),
            Target = targetFactory()
        });
    }

    private static void DropLegacyHotkeyFields(AppSettings settings)
    {
        settings.LegacyBrightnessUpHotkey = null;
        settings.LegacyBrightnessDownHotkey = null;
        settings.LegacyToggleWindowHotkey = null;
        foreach (Preset preset in settings.Presets ?? [])
        {
            preset.LegacyHotkey = null;
            preset.LegacyAutoApplyTopologySignature = null;
        }
    }

    private static void MigrateLegacyAutomations(AppSettings settings)
    {
        settings.Automations ??= [];
        // Each of the five simple triggers becomes an automation only when its legacy preset id is
        // set and not empty, and no automation with that trigger type exists.
        MigrateLegacyAutomation(settings, settings.LegacyBatteryPresetId, static () => new BatteryAutomationTrigger());
        MigrateLegacyAutomation(settings, settings.LegacyAcPowerPresetId, static () => new AcPowerAutomationTrigger());
        MigrateLegacyAutomation(settings, settings.LegacySessionLockPresetId, static () => new SessionLockAutomationTrigger());
        MigrateLegacyAutomation(settings, settings.LegacySessionUnlockPresetId, static () => new SessionUnlockAutomationTrigger());
        MigrateLegacyAutomation(settings, settings.LegacyResumePresetId, static () => new ResumeAutomationTrigger());

        if (AutomationSettings.FindAutomation<LowBatteryAutomationTrigger>(settings) is null)
        {
            Guid? lowBatteryPresetId = NullIfEmpty(settings.LegacyLowBatteryPresetId);
            int threshold = AutomationSettings.NormalizeLowBatteryThreshold(settings.LegacyLowBatteryThresholdPercent);
            // A low-battery automation is also created without a preset when the normalized
            // threshold is not the default 30. Example: no preset and a threshold normalizing to
            // 20 gives an automation with PresetId null and ThresholdPercent 20. No preset and a
            // threshold normalizing to 30 gives nothing.
            if (lowBatteryPresetId.HasValue || threshold != 30)
            {
                settings.Automations.Add(new Automation
                {
                    Trigger = new LowBatteryAutomationTrigger { ThresholdPercent = threshold },
                    PresetId = lowBatteryPresetId
                });
            }
        }

        DropLegacyAutomationFields(settings);
    }

    private static void MigrateLegacyAutomation<TTrigger>(
        AppSettings settings,
        Guid? presetIdValue,
        Func<TTrigger> triggerFactory)
        where TTrigger : AutomationTrigger
    {
        // The property pattern both rejects null or empty ids and binds the non-empty Guid to
        // presetId.
        if (AutomationSettings.FindAutomation<TTrigger>(settings) is not null ||
            NullIfEmpty(presetIdValue) is not { } presetId)
        {
            return;
        }

        settings.Automations!.Add(new Automation { Trigger = triggerFactory(), PresetId = presetId });
    }

    /// <summary>
    /// Guid.Empty and null both give null; any other value is returned unchanged.
    /// </summary>
    private static Guid? NullIfEmpty(Guid? value)
        => value is { } notNull && notNull != Guid.Empty ? value : null;

    private static void DropLegacyAutomationFields(AppSettings settings)
    {
        settings.LegacyBatteryPresetId = null;
        settings.LegacyAcPowerPresetId = null;
        settings.LegacyLowBatteryThresholdPercent = null;
        settings.LegacyLowBatteryPresetId = null;
        settings.LegacySessionLockPresetId = null;
        settings.LegacySessionUnlockPresetId = null;
        settings.LegacyResumePresetId = null;
    }

    private static void MigrateLegacyPresetAssignments(AppSettings settings)
    {
        // Each dictionary entry, keyed by monitor id, becomes one assignment that targets that
        // single display. New assignments are appended after any the preset already has, in the
        // dictionaries' enumeration order.
        foreach (Preset preset in settings.Presets ?? [])
        {
            preset.Assignments ??= [];
            foreach (KeyValuePair<string, byte?> input in preset.LegacyInputsByMonitorId ?? [])
            {
                // A null input code has no assignment to make and is skipped.
                if (input.Value is not { } code)
                {
                    continue;
                }

                preset.Assignments.Add(new InputAssignment
                {
                    Target = new DisplaysTarget { DisplayIds = [input.Key] },
                    Input = code
                });
            }

            foreach (KeyValuePair<string, Dictionary<byte, uint>?> monitor in preset.LegacyFeatureValuesByMonitorId ?? [])
            {
                string monitorId = monitor.Key;
                foreach ((byte code, uint value) in monitor.Value ?? [])
                {
                    // Feature code 0x10 becomes a brightness assignment with the stored value as
                    // its percentage; any other code becomes a LegacyVcpAssignment. Example: {"A":
                    // {0x10: 70, 0x12: 50}} gives Brightness(A, 70) and LegacyVcp(A, 0x12, 50).
                    preset.Assignments.Add(code == 0x10
                        ? new BrightnessAssignment
                        {
                            Target = new DisplaysTarget { DisplayIds = [monitorId] },
                            Percentage = value
                        }
                        : new LegacyVcpAssignment
                        {
                            Target = new DisplaysTarget { DisplayIds = [monitorId] },
                            Code = code,
                            Value = value
                        });
                }
            }

            foreach (KeyValuePair<string, uint> scale in preset.LegacyDisplayScalesByMonitorId ?? [])
            {
                preset.Assignments.Add(new ScaleAssignment
                {
                    Target = new DisplaysTarget { DisplayIds = [scale.Key] },
                    Percentage = scale.Value
                });
            }

            foreach (KeyValuePair<string, double> refreshRate in preset.LegacyRefreshRatesByMonitorId ?? [])
            {
                preset.Assignments.Add(new RefreshAssignment
                {
                    Target = new DisplaysTarget { DisplayIds = [refreshRate.Key] },
                    Hertz = refreshRate.Value
                });
            }

            foreach (KeyValuePair<string, ScreenResolution?> resolution in preset.LegacyResolutionsByMonitorId ?? [])
            {
                // Null resolutions are skipped. Non-positive sizes are removed later by
                // NormalizeSettings.
                if (resolution.Value is not null)
                {
                    preset.Assignments.Add(new ResolutionAssignment
                    {
                        Target = new DisplaysTarget { DisplayIds = [resolution.Key] },
                        Resolution = resolution.Value
                    });
                }
            }

            if (!string.IsNullOrWhiteSpace(preset.LegacyPrimaryMonitorId))
            {
                preset.Assignments.Add(new PrimaryDisplayAssignment
                {
                    Target = new DisplaysTarget { DisplayIds = [preset.LegacyPrimaryMonitorId] }
                });
            }
        }

        // The dictionaries are cleared so the next save writes only the new assignment list.
        DropLegacyPresetFeatureDictionaries(settings);
    }

    private static void DropLegacyPresetFeatureDictionaries(AppSettings settings)
    {
        // This clears all six legacy preset fields, including the primary monitor id.
        foreach (Preset preset in settings.Presets ?? [])
        {
            preset.LegacyInputsByMonitorId = null;
            preset.LegacyFeatureValuesByMonitorId = null;
            preset.LegacyDisplayScalesByMonitorId = null;
            preset.LegacyRefreshRatesByMonitorId = null;
            preset.LegacyResolutionsByMonitorId = null;
            preset.LegacyPrimaryMonitorId = null;
        }
    }

    // Convert schema < 13 RejectedInputCodes into RejectedInputSuggestions in memory only.
    private static void MigrateLegacyRejectedInputsToSuggestions(AppSettings settings)
    {
        if (settings.Version >= 13)
        {
            return;
        }

        // Codes found in the standard suggestions take their standard name.
        Dictionary<byte, string> standardNames = CapabilitiesParser.CreateStandardSuggestions()
            .ToDictionary(static input => input.Code, static input => input.Name);

        foreach (MonitorProfile monitor in settings.Monitors ?? [])
        {
            List<byte>? legacyCodes = monitor.RejectedInputCodes;
            if (legacyCodes is not { Count: > 0 })
            {
                continue;
            }

            foreach (byte code in legacyCodes)
            {
                // A code that already has a suggestion is skipped, so running this again adds
                // nothing.
                if (monitor.RejectedInputSuggestions.Any(entry => entry.Code == code))
                {
                    continue;
                }

                // An unknown code falls back to a two-digit hex label, e.g. code 0x1B gives
                // "DDC/CI input 1B".
                string suggestedName = standardNames.TryGetValue(code, out string? name)
                    ? name
                    : $"DDC/CI input {code:X2}";
                monitor.RejectedInputSuggestions.Add(new RejectedInputSuggestion(code, suggestedName));
            }

            // The legacy list is emptied rather than set to null, so normalization leaves it as an
            // empty list.
            monitor.RejectedInputCodes = [];
        }
    }

    private static void NormalizeSettings(AppSettings settings)
    {
        settings.Monitors ??= [];
        settings.Presets ??= [];
        settings.Automations ??= [];
        settings.HotkeyBindings ??= [];
        foreach (HotkeyBinding? binding in settings.HotkeyBindings)
        {
            // A null binding or action throws instead of being dropped. LoadAsync then fails as a
            // whole, and no fallback to the backup happens, because the throw does not come from
            // LoadFromFileAsync.
            if (binding is null || binding.Action is null)
            {
                throw new InvalidDataException("Hotkey bindings cannot contain a null binding or action.");
            }

            binding.Gesture ??= string.Empty;
            DisplayTarget? target = binding.Target;
            // Only these two target kinds get empty inner lists in place of null; a null target
            // and other kinds are left as they are.
            switch (target)
            {
                case DisplaysTarget displays when displays.DisplayIds is null:
                    displays.DisplayIds = [];
                    break;
                case AllConnectedTarget allConnected when allConnected.Except is null:
                    allConnected.Except = [];
                    break;
            }
        }

        foreach (Automation? automation in settings.Automations)
        {
            if (automation is null || automation.Trigger is null)
            {
                throw new InvalidDataException("Automations cannot contain a null automation or trigger.");
            }

            // An empty preset id is stored as null, matching what the migration helpers produce
            // through NullIfEmpty.
            if (automation.PresetId == Guid.Empty)
            {
                automation.PresetId = null;
            }

            if (automation.Trigger is LowBatteryAutomationTrigger lowBattery)
            {
                lowBattery.ThresholdPercent = AutomationSettings.NormalizeLowBatteryThreshold(lowBattery.ThresholdPercent);
            }
            else if (automation.Trigger is DisplaySetAutomationTrigger displaySet)
            {
                displaySet.Signature ??= string.Empty;
            }
            else if (automation.Trigger is ApplicationAutomationTrigger applicationTrigger)
            {
                ApplicationAutomationMatcher.NormalizeTrigger(applicationTrigger);
            }
        }

        // This is one past the highest existing DisplayOrder, or 0 when no monitor has one.
        // Example: orders [2, null, 5, null] give the unset monitors 6 and 7, in list order.
        int nextDisplayOrder = settings.Monitors
            .Where(static monitor => monitor.DisplayOrder is not null)
            .Select(static monitor => monitor.DisplayOrder!.Value)
            .DefaultIfEmpty(-1)
            .Max() + 1;
        foreach (MonitorProfile monitor in settings.Monitors)
        {
            monitor.CustomInputs ??= [];
            monitor.HiddenInputCodes ??= [];
            // Distinct keeps the first occurrence of each code, so the order of the list is
            // otherwise kept.
            monitor.HiddenInputCodes = [.. monitor.HiddenInputCodes.Distinct()];
            monitor.IdleDimmingInputCodes ??= [];
            monitor.IdleDimmingInputCodes = [.. monitor.IdleDimmingInputCodes.Distinct()];
            monitor.RejectedInputCodes ??= [];
            monitor.RejectedInputSuggestions ??= [];
            // Duplicates are judged by the code and name pair, so the same code with two different
            // names keeps both entries.
            monitor.RejectedInputSuggestions = [.. monitor.RejectedInputSuggestions.DistinctBy(static entry => (entry.Code, entry.SuggestedName))];
            if (monitor.DisplayOrder is null)
            {
                monitor.DisplayOrder = nextDisplayOrder++;
            }
        }

        foreach (MonitorProfile monitor in settings.Monitors)
        {
            // Code 0x10 is always present afterwards. It is inserted at the front only when
            // missing, so a 0x10 already further down keeps its place. Examples: null gives
            // [0x10]; [0x12, 0x12] gives [0x10, 0x12]; [0x12, 0x10] stays as it is.
            monitor.EnabledFeatureCodes ??= [0x10];
            monitor.EnabledFeatureCodes = [.. monitor.EnabledFeatureCodes.Distinct()];
            if (!monitor.EnabledFeatureCodes.Contains(0x10))
            {
                monitor.EnabledFeatureCodes.Insert(0, 0x10);
            }
            // Only blank times are replaced by the defaults; non-blank strings are not parsed or
            // checked here.
            monitor.ScheduleStart = string.IsNullOrWhiteSpace(monitor.ScheduleStart) ? "07:00" : monitor.ScheduleStart;
            monitor.ScheduleEnd = string.IsNullOrWhiteSpace(monitor.ScheduleEnd) ? "23:00" : monitor.ScheduleEnd;
            // Only an upper cap of 100 is applied here; there is no lower clamp.
            monitor.ScheduledBrightness = Math.Min(monitor.ScheduledBrightness, 100);
        }

        foreach (Preset preset in settings.Presets)
        {
            preset.Assignments ??= [];
            // Null assignments and assignments with a null target are removed first, because the
            // target switch below reads assignment.Target without a null check.
            preset.Assignments = [.. preset.Assignments.Where(static assignment => assignment?.Target is not null)];
            NormalizeLegacyAssignments(preset);
            foreach (PresetAssignment assignment in preset.Assignments)
            {
                switch (assignment.Target)
                {
                    case DisplaysTarget displays when displays.DisplayIds is null:
                        displays.DisplayIds = [];
                        break;
                    case AllConnectedTarget allConnected when allConnected.Except is null:
                        allConnected.Except = [];
                        break;
                }
            }

            // Resolutions with a non-positive width or height are removed. An assignment whose
            // Resolution is null does not match this pattern and stays.
            preset.Assignments = [.. preset.Assignments.Where(static assignment =>
                assignment is not ResolutionAssignment { Resolution: { Width: <= 0 } or { Height: <= 0 } })];
            // This runs after NormalizeLegacyAssignments, so brightness assignments it created are
            // capped too. Every LegacyVcpAssignment value is capped at 100, whatever its code.
            foreach (PresetAssignment assignment in preset.Assignments)
            {
                switch (assignment)
                {
                    case BrightnessAssignment brightness:
                        brightness.Percentage = Math.Min(brightness.Percentage, 100);
                        break;
                    case VcpContinuousAssignment continuous:
                        continuous.Percentage = Math.Min(continuous.Percentage, 100);
                        break;
                    case LegacyVcpAssignment legacy:
                        legacy.Value = Math.Min(legacy.Value, 100);
                        break;
                }
            }
        }

        // Ranges: command delay 0–5000 ms, command timeout 500–30000 ms, idle timeout 1–240
        // minutes. Example: a timeout of 100 becomes 500.
        settings.CommandDelayMilliseconds = Math.Clamp(settings.CommandDelayMilliseconds, 0, 5000);
        settings.CommandTimeoutMilliseconds = Math.Clamp(settings.CommandTimeoutMilliseconds, 500, 30000);
        settings.IdleTimeoutMinutes = Math.Clamp(settings.IdleTimeoutMinutes, 1, 240);
        settings.IdleBrightness = Math.Min(settings.IdleBrightness, 100);
        settings.GlobalScheduleStart = string.IsNullOrWhiteSpace(settings.GlobalScheduleStart) ? "07:00" : settings.GlobalScheduleStart;
        settings.GlobalScheduleEnd = string.IsNullOrWhiteSpace(settings.GlobalScheduleEnd) ? "23:00" : settings.GlobalScheduleEnd;
        settings.GlobalScheduledBrightness = Math.Min(settings.GlobalScheduledBrightness, 100);
        // The sleep-prevention deadline is kept only while PreventSystemSleep is on, and is then
        // converted to UTC; otherwise it is cleared.
        settings.PreventSystemSleepUntilUtc = settings.PreventSystemSleep
            ? settings.PreventSystemSleepUntilUtc?.ToUniversalTime()
            : null;
        // OrderBy is stable, so presets with equal Order keep their order from the file.
        settings.Presets = settings.Presets.OrderBy(static preset => preset.Order).ToList();
    }

    private static void NormalizeLegacyAssignments(Preset preset)
    {
        // Each match is replaced at its own index, so the positions of assignments in the list do
        // not change.
        for (int index = 0; index < preset.Assignments.Count; index++)
        {
            // Any code-0x10 continuous or legacy VCP assignment becomes a BrightnessAssignment on
            // the same target. A continuous one keeps its transition; a legacy one gets Instant.
            // Example: LegacyVcp(A, 0x10, 80) becomes Brightness(A, 80, Instant).
            preset.Assignments[index] = preset.Assignments[index] switch
            {
                VcpContinuousAssignment { Code: 0x10 } continuous => new BrightnessAssignment
                {
                    Target = continuous.Target,
                    Percentage = continuous.Percentage,
                    Transition = continuous.Transition
                },
                LegacyVcpAssignment { Code: 0x10 } legacy => new BrightnessAssignment
                {
                    Target = legacy.Target,
                    Percentage = legacy.Value,
                    Transition = PresetTransition.Instant
                },
                var assignment => assignment
            };
        }
    }

}
