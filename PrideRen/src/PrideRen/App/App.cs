/*
 * Drives a scripted startup run from command-line arguments: it can export detected monitors to
 * JSON, show a notification, change monitor state, and then save window images and JSON state
 * files into a capture directory. Arguments are matched by prefix or exact name, ignoring case,
 * and each recognised one runs in a fixed order, so an earlier change is visible in every later
 * capture. The flyout is always captured first, then the settings window, which later steps reuse,
 * followed by optional one-off windows that are created, saved and closed. Most state-changing
 * arguments throw unless flagA is set, and the run ends by shutting the application down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.App.SystemServices;
using PrideRen.Core;
using PrideRen.Core.Models;
using PrideRen.Windows;
using ImageExporter = App.Settings.ImageExporter;
using Localizer = App.Desktop.Localizer;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App
{
    public partial class App : System.Windows.Application
    {
        private async Task RunStartupAsync(string[] names, bool flagA, bool chillVisible, object brightnessRefreshRecovery, string text, bool chillPending)
        {
            // The guard returns without calling Shutdown, so the app keeps running normally when
            // any of the three shared objects is still missing.
            if (mainViewModel == null || appSettings == null || flyoutWindow == null) return;
            // Prefix matching with FirstOrDefault means that if the export argument appears twice,
            // only the first occurrence is used.
            var exportArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.MonitorExportArgument(), StringComparison.OrdinalIgnoreCase));
            if (exportArgument != null)
            {
                // Trim('"') strips quotes from both ends only, so a quoted path such as
                // "C:\out\m.json" keeps any inner quotes.
                var exportPath = exportArgument.Substring(UiStrings.MonitorExportArgument().Length).Trim('"');
                // GetDirectoryName returns null for a root path, which throws here. For a bare
                // file name it returns an empty string, and the length check below skips
                // CreateDirectory, which would throw on an empty path.
                var exportDirectory = Path.GetDirectoryName(exportPath) ?? throw new InvalidOperationException(UiStrings.ExportDirectoryMissingMessage());
                if (exportDirectory.Length > 0) Directory.CreateDirectory(exportDirectory);
                // The projection is lazy, so monitors and their input buttons are read during
                // serialization on the next line. That read reflects the view model as it stands
                // at startup, before any of the changes below.
                var exportedMonitors = mainViewModel.Monitors.Select(static v => new { v.Id, Model = v.Snapshot.Identity.ProductCode, v.Snapshot.Identity.Manufacturer, FriendlyName = v.Name, v.Snapshot.Bounds, v.IsPrimary, Ddc = v.Snapshot.Capabilities.SupportsDdcCi, ScaleState = v.Snapshot.DisplayScale, v.SupportsBrightness, InputButtons = v.InputButtons.Select(static u => new { u.Code, u.Name, u.IsActive }), StatusBadge = v.SupportMessage });
                File.WriteAllText(exportPath, JsonSerializer.Serialize(exportedMonitors, new JsonSerializerOptions { WriteIndented = true }));
            }
            // The notification is shown before any capture work. When no capture directory
            // argument is present, the app shuts down straight after it.
            var notifyArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.NotifyArgument(), StringComparison.OrdinalIgnoreCase));
            if (notifyArgument != null)
            {
                var notifyText = notifyArgument.Substring(UiStrings.NotifyArgument().Length).Trim('"');
                await ShowNotificationAsync(notifyText);
                if (!names.Any(u => u.StartsWith(UiStrings.CaptureDirectoryArgument(), StringComparison.OrdinalIgnoreCase)))
                {
                    Shutdown();
                    return;
                }
            }
            var captureArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.CaptureDirectoryArgument(), StringComparison.OrdinalIgnoreCase));
            // With no capture directory the method returns here and the app stays open, so an
            // export-only run does not shut down.
            if (captureArgument == null) return;
            var currentName = captureArgument.Substring(UiStrings.CaptureDirectoryArgument().Length).Trim('"');
            var inputArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.InputArgument(), StringComparison.OrdinalIgnoreCase));
            if (inputArgument != null)
            {
                // Every state-changing branch below repeats this flagA check, except brightness
                // sync and settings routing, which run regardless.
                if (!flagA) throw new InvalidOperationException(UiStrings.InputCaptureOnlyMessage());
                // The hex prefix is removed wherever it appears, ignoring case, before parsing.
                // For example, a remaining text of "1F" parses to 31, while "100" fails because it
                // does not fit in a byte.
                var inputText = inputArgument.Substring(UiStrings.InputArgument().Length).Replace(UiStrings.HexPrefix(), string.Empty, StringComparison.OrdinalIgnoreCase);
                if (!byte.TryParse(inputText, NumberStyles.HexNumber, null, out var inputValue))
                    throw new InvalidOperationException(string.Concat(UiStrings.InvalidInputMessage(), inputText));
                // Input switching always targets the first monitor in the view model's list, and
                // the code must match one of that monitor's input buttons exactly.
                var inputMonitor = mainViewModel.Monitors.FirstOrDefault() ?? throw new InvalidOperationException(UiStrings.NoMonitorMessage());
                var inputButton = inputMonitor.InputButtons.FirstOrDefault(b => b.Code == inputValue) ?? throw new InvalidOperationException($"{UiStrings.InputNotFoundPrefix()}{inputValue.ToString(UiStrings.HexByteFormat())}{UiStrings.InputNotFoundSuffix()}");
                inputButton.SelectCommand.Execute(null);
                // The code waits for the monitor's input operation to go idle before the fast
                // refresh, so the refreshed snapshot and the later captures show the newly
                // selected input.
                await inputMonitor.GetInputIdle();
                await mainViewModel.RefreshAsync(true, MonitorDetectionMode.Fast);
            }
            if (names.Contains(UiStrings.PowerToggleArgument(), StringComparer.OrdinalIgnoreCase))
            {
                if (!flagA) throw new InvalidOperationException(UiStrings.PowerCaptureOnlyMessage());
                var currentItem = mainViewModel.Monitors.FirstOrDefault() ?? throw new InvalidOperationException(UiStrings.NoMonitorMessage());
                // The command is started without awaiting it. The loop below polls every 10 ms
                // until CanExecute turns true again, and only then do later steps read the power
                // state.
                currentItem.TogglePowerCommand.Execute(null);
                while (!currentItem.TogglePowerCommand.CanExecute(null))
                    await Task.Delay(10);
            }
            var scaleArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.ScaleArgument(), StringComparison.OrdinalIgnoreCase));
            if (scaleArgument != null)
            {
                if (!flagA) throw new InvalidOperationException(UiStrings.ScaleCaptureOnlyMessage());
                var scaleText = scaleArgument.Substring(UiStrings.ScaleArgument().Length);
                // uint.TryParse uses the current culture and rejects negatives, so "-100" throws
                // here before any monitor is touched.
                if (!uint.TryParse(scaleText, out var scale))
                    throw new InvalidOperationException(string.Concat(UiStrings.InvalidScaleMessage(), scaleText));
                var scaleMonitor = mainViewModel.Monitors.FirstOrDefault() ?? throw new InvalidOperationException(UiStrings.NoMonitorMessage());
                await scaleMonitor.SetDisplayScaleAsync(scale);
            }
            var refreshRateArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.RefreshRateArgument(), StringComparison.OrdinalIgnoreCase));
            if (refreshRateArgument != null)
            {
                if (!flagA) throw new InvalidOperationException(UiStrings.RefreshRateCaptureOnlyMessage());
                var refreshRateText = refreshRateArgument.Substring(UiStrings.RefreshRateArgument().Length);
                // The invariant culture makes "59.94" parse to 59.94 even where the system culture
                // uses a comma as the decimal separator.
                if (!double.TryParse(refreshRateText, CultureInfo.InvariantCulture, out var refreshRate))
                    throw new InvalidOperationException(string.Concat(UiStrings.InvalidRefreshRateMessage(), refreshRateText));
                // Unlike the input, power and scale branches, this one targets the first monitor
                // that supports brightness rather than simply the first monitor.
                var refreshRateMonitor = mainViewModel.Monitors.FirstOrDefault(vg => vg.SupportsBrightness) ?? throw new InvalidOperationException(UiStrings.NoRefreshRateMonitorMessage());
                await refreshRateMonitor.SetRefreshRateAsync(refreshRate);
            }
            var brightnessArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.BrightnessSyncArgument(), StringComparison.OrdinalIgnoreCase));
            if (brightnessArgument != null)
            {
                var brightnessText = brightnessArgument.Substring(UiStrings.BrightnessSyncArgument().Length);
                // Only 0 to 100 is accepted: "101" fails the range check, and "-5" fails the
                // parse.
                if (!uint.TryParse(brightnessText, out var brightness) || brightness > 100u)
                    throw new InvalidOperationException(string.Concat(UiStrings.InvalidBrightnessMessage(), brightnessText));
                // With the flyout argument, sync is toggled through the visible flyout with
                // auto-hide off. Otherwise the main view model command toggles it directly without
                // showing the flyout.
                if (names.Contains(UiStrings.FlyoutSyncArgument(), StringComparer.OrdinalIgnoreCase))
                {
                    flyoutWindow.AutoHide = false;
                    flyoutWindow.ShowNearNotificationArea();
                    flyoutWindow.ToggleBrightnessSyncForQa();
                }
                else
                {
                    mainViewModel.ToggleBrightnessSyncCommand.Execute(null);
                }

                // The code toggles sync, arms input, assigns the value and then awaits the apply,
                // so the flyout capture below shows the applied value.
                mainViewModel.ArmSynchronizedBrightnessInput();
                mainViewModel.SynchronizedBrightness = brightness;
                await mainViewModel.ApplySynchronizedBrightnessAsync();
            }
            var updateArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.UpdateArgument(), StringComparison.OrdinalIgnoreCase));
            if (updateArgument != null)
            {
                if (!flagA) throw new InvalidOperationException(UiStrings.UpdateCaptureOnlyMessage());
                var updateVersion = updateArgument.Substring(UiStrings.UpdateArgument().Length);
                // Only the version comes from the argument. The notes are a sample string, and the
                // remaining six fields are null.
                mainViewModel.SetAvailableUpdate(new UpdateInfo(updateVersion, UiStrings.SampleUpdateNotes(), null, null, null, null, null, null));
            }
            if (names.Contains(UiStrings.SettleDelayArgument(), StringComparer.OrdinalIgnoreCase))
            {
                // This is a fixed 7.5 second wait, taken only when the settle argument is present
                // and before anything is captured.
                await Task.Delay(TimeSpan.FromSeconds(7.5));
            }
            // Auto-hide is cleared before the capture even when the brightness flyout path above
            // did not run.
            flyoutWindow.AutoHide = false;
            ImageExporter.Save(flyoutWindow, Path.Combine(currentName, UiStrings.FlyoutImageFile()));
            // CurrentInput is null for a monitor with no active input button. The
            // brightnessRefreshRecovery argument is written as given, without inspection.
            File.WriteAllText(Path.Combine(currentName, UiStrings.FlyoutStateFile()), JsonSerializer.Serialize(new { Status = mainViewModel.Status, HasStatus = mainViewModel.HasStatus, IsBrightnessSyncEnabled = mainViewModel.IsBrightnessSyncEnabled, LastBrightnessSyncAnchorDelta = flyoutWindow.LastBrightnessSyncAnchorDelta, BrightnessRefreshRecovery = brightnessRefreshRecovery, Monitors = mainViewModel.Monitors.Select(static v => new { Label = v.Name, VcpMccsSupported = v.Snapshot.Capabilities.SupportsDdcCi, BrightnessPercent = v.Brightness, ScaleState = v.Snapshot.DisplayScale, CurrentInput = v.InputButtons.FirstOrDefault(static u => u.IsActive)?.Code, v.SupportsBrightness, InputSourceLabel = v.InputSourceHint, IsScreenOn = v.IsPowerOn, CanTogglePower = v.TogglePowerCommand.CanExecute(null) }) }, new JsonSerializerOptions { WriteIndented = true }));
            // This settings capture block runs when a mode text was passed or chillVisible is set.
            // The general section capture later runs in every case.
            if (text != null || chillVisible)
            {
                // The check IsVisible != true covers both a null window and a hidden one, so
                // OpenSettings is called in either case.
                if (settingsWindow?.IsVisible != true) OpenSettings();
                if (settingsWindow == null) throw new InvalidOperationException(UiStrings.SettingsWindowMissingMessage());
                var routeArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.SettingsRouteArgument(), StringComparison.OrdinalIgnoreCase));
                // Displays is the default. When no route argument is present, the short-circuit
                // skips the parse and keeps Displays, while a route argument that fails to parse
                // throws.
                var section = SettingsSection.Displays;
                if (routeArgument != null && !TryParseSettingsRoute(routeArgument, out section)) throw new InvalidOperationException($"{UiStrings.InvalidSectionMessage()}{routeArgument}");
                settingsWindow.SelectSection(section);
                if (settingsWindow.DataContext is SettingsViewModel routeSettings)
                {
                    if (section == SettingsSection.Displays)
                    {
                        // An existing selection is kept. Only when nothing is selected does the
                        // last monitor get chosen, and that is null when there are no monitors.
                        routeSettings.SelectedMonitor = routeSettings.SelectedMonitor ?? routeSettings.Monitors.LastOrDefault();
                    }
                    else if (section == SettingsSection.Presets && names.Contains(UiStrings.ExpandPresetArgument(), StringComparer.OrdinalIgnoreCase))
                    {
                        routeSettings.SelectedPreset = routeSettings.Presets.LastOrDefault();
                        // An already expanded target is preferred, otherwise the first one is
                        // used. Because the toggle runs only when the target is not expanded, it
                        // never collapses a target.
                        var routeTarget = routeSettings.SelectedPreset?.Targets.FirstOrDefault(v => v.IsExpanded) ?? routeSettings.SelectedPreset?.Targets.FirstOrDefault();
                        if (routeTarget != null && !routeTarget.IsExpanded)
                            routeTarget.ToggleExpandedCommand.Execute(null);
                    }
                    else if (section == SettingsSection.Automations && names.Contains(UiStrings.DraftAutomationArgument(), StringComparer.OrdinalIgnoreCase))
                    {
                        routeSettings.Automations.BeginDraft(AutomationRuleKind.Idle, null);
                    }
                }
                ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.SettingsImageFile()));
                // Any non-null text causes one full refresh and a discovered-state capture. If the
                // text also equals the discover mode name, the block further down runs a second
                // full refresh.
                if (text != null)
                {
                    await mainViewModel.RefreshAsync(true, MonitorDetectionMode.Full);
                    ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.DiscoveredSettingsImageFile()));
                }
                if (chillVisible
                    && settingsWindow.DataContext is SettingsViewModel settingsModel)
                {
                    // The refresh command is fired without awaiting it. The loop polls every 20 ms
                    // until both the settings view model and the main view model stop detecting.
                    settingsModel.RefreshDisplaysCommand.Execute(null);
                    while (settingsModel.IsDetecting || mainViewModel.IsDetecting)
                        await Task.Delay(20);
                    ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.DetectingSettingsImageFile()));
                }
                if (string.Equals(text, UiStrings.DiscoverModeName(), StringComparison.OrdinalIgnoreCase))
                {
                    await mainViewModel.RefreshAsync(true, MonitorDetectionMode.Full);
                    ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.LatestSettingsImageFile()));
                }
            }
            // The settings window is opened again if an earlier step left it closed. If it still
            // cannot be created, the run shuts down, so every step below can rely on a non-null
            // window.
            if (settingsWindow?.IsVisible != true) OpenSettings();
            if (settingsWindow is null)
            {
                Shutdown();
                return;
            }
            var widthArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.WidthArgument(), StringComparison.OrdinalIgnoreCase));
            if (widthArgument != null)
            {
                if (!flagA) throw new InvalidOperationException(UiStrings.WidthCaptureOnlyMessage());
                // Parsing uses the invariant culture, so "1200.5" gives 1200.5, and zero or
                // negative widths throw. UpdateLayout applies the new width before the next
                // capture.
                if (!double.TryParse(widthArgument.Substring(UiStrings.WidthArgument().Length), NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width) || width <= 0)
                    throw new InvalidOperationException($"{UiStrings.InvalidWidthMessage()}{widthArgument}");
                settingsWindow.Width = width;
                settingsWindow.UpdateLayout();
            }
            // This repeats the preset expansion done in the routing block, so the expansion also
            // happens when no settings route was captured.
            if (names.Contains(UiStrings.ExpandPresetArgument(), StringComparer.OrdinalIgnoreCase))
            {
                if (settingsWindow.DataContext is SettingsViewModel presetSettings)
                {
                    presetSettings.SelectedPreset = presetSettings.Presets.LastOrDefault();
                    var presetTarget = presetSettings.SelectedPreset?.Targets.FirstOrDefault(v => v.IsExpanded) ?? presetSettings.SelectedPreset?.Targets.FirstOrDefault();
                    if (presetTarget != null && !presetTarget.IsExpanded)
                        presetTarget.ToggleExpandedCommand.Execute(null);
                    if (names.Contains(UiStrings.EditPresetSettingArgument(), StringComparer.OrdinalIgnoreCase))
                    {
                        if (!flagA) throw new InvalidOperationException(UiStrings.PresetEditCaptureOnlyMessage());
                        // The edit needs both an expanded target and a setting whose CanEdit is
                        // true. A missing target or no editable setting throws.
                        var presetSetting = presetTarget?.Settings.FirstOrDefault(v => v.CanEdit) ?? throw new InvalidOperationException(UiStrings.NoEditableSettingMessage());
                        presetSetting.EditCommand.Execute(null);
                    }
                }
            }
            var sectionArgument = names.FirstOrDefault(u => u.StartsWith(UiStrings.SelectSectionArgument(), StringComparison.OrdinalIgnoreCase));
            if (sectionArgument != null)
            {
                if (!flagA) throw new InvalidOperationException(UiStrings.SectionCaptureOnlyMessage());
                // The whole argument, prefix included, is passed to TryParseSettingsRoute, the
                // same way the route argument is handled above.
                if (!TryParseSettingsRoute(sectionArgument, out var selectedSection)) throw new InvalidOperationException($"{UiStrings.InvalidSectionMessage()}{sectionArgument}");
                if (selectedSection == SettingsSection.Displays
                    && settingsWindow.DataContext is SettingsViewModel displaySettings
                    && displaySettings.Monitors.Count > 0)
                {
                    // Here the first monitor is always selected, replacing any existing selection,
                    // whereas the routing block keeps the existing selection or falls back to the
                    // last monitor.
                    displaySettings.SelectedMonitor = displaySettings.Monitors[0];
                }
                settingsWindow.SelectSection(selectedSection);
                if (selectedSection == SettingsSection.Displays
                    && names.Contains(UiStrings.ScrollDetailsArgument(), StringComparer.OrdinalIgnoreCase))
                    settingsWindow.ScrollScreenDetailsToEnd();
                // The visibility toggle does not depend on which section was chosen. It uses the
                // first input of the selected monitor and throws if no monitor is selected or it
                // has no inputs.
                if (names.Contains(UiStrings.ToggleInputArgument(), StringComparer.OrdinalIgnoreCase)
                    && settingsWindow.DataContext is SettingsViewModel inputSettings)
                {
                    var inputEditor = inputSettings.SelectedMonitor?.Inputs.FirstOrDefault()
                        ?? throw new InvalidOperationException(UiStrings.NoInputMessage());
                    inputEditor.ToggleVisibilityCommand.Execute(null);
                }
            }
            ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.SectionImageFile()));
            // SettingsMonitorCount is null when the window's DataContext is not a
            // SettingsViewModel.
            File.WriteAllText(Path.Combine(currentName, UiStrings.SettingsStateFile()), JsonSerializer.Serialize(new
            {
                FlyoutIsVisible = flyoutWindow.IsVisible,
                SettingsIsVisible = settingsWindow.IsVisible,
                IsForeground = settingsWindow.IsForeground,
                settingsWindow.Left,
                settingsWindow.Top,
                settingsWindow.ActualWidth,
                settingsWindow.ActualHeight,
                SettingsMonitorCount = (settingsWindow.DataContext as SettingsViewModel)?.Monitors.Count,
                TargetWorkingArea = settingsWindow.LastTargetWorkingArea
            }, new JsonSerializerOptions { WriteIndented = true }));
            if (names.Contains(UiStrings.ApplicationSectionArgument(), StringComparer.OrdinalIgnoreCase))
            {
                settingsWindow.SelectSection(SettingsSection.Application);
                ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.ApplicationSectionImageFile()));
            }
            if (names.Contains(UiStrings.AllSectionsArgument(), StringComparer.OrdinalIgnoreCase))
            {
                // The six sections are selected and saved one after another in this order, each
                // into its own image file.
                foreach (var (sectionToCapture, imageFile) in new[] {
                    (SettingsSection.Displays, UiStrings.DisplaysImageFile()),
                    (SettingsSection.Panel, UiStrings.PanelImageFile()),
                    (SettingsSection.Presets, UiStrings.PresetsImageFile()),
                    (SettingsSection.Automations, UiStrings.AutomationsImageFile()),
                    (SettingsSection.Shortcuts, UiStrings.ShortcutsImageFile()),
                    (SettingsSection.Application, UiStrings.ApplicationImageFile())
                })
                {
                    settingsWindow.SelectSection(sectionToCapture);
                    ImageExporter.Save(settingsWindow, Path.Combine(currentName, imageFile));
                }
                if (settingsWindow.DataContext is SettingsViewModel allSettings)
                {
                    // After the loop, the last monitor is selected and its details are scrolled to
                    // the end, giving a separate capture of the bottom of the details pane.
                    allSettings.SelectedMonitor = allSettings.Monitors.LastOrDefault();
                    settingsWindow.SelectSection(SettingsSection.Displays);
                    settingsWindow.ScrollScreenDetailsToEnd();
                    ImageExporter.Save(settingsWindow, Path.Combine(currentName, UiStrings.DisplayDetailsImageFile()));
                }
            }
            if (names.Contains(UiStrings.ReleaseNotesArgument(), StringComparer.OrdinalIgnoreCase))
            {
                // The release notes window comes from the settings window and is closed right
                // after it is saved.
                var releaseNotes = settingsWindow.CreateReleaseNotesWindow();
                ImageExporter.Save(releaseNotes, Path.Combine(currentName, UiStrings.ReleaseNotesImageFile()));
                releaseNotes.Close();
            }
            if (names.Contains(UiStrings.ApplicationPickerArgument(), StringComparer.OrdinalIgnoreCase))
            {
                // The scope window's filter accepts the Opens trigger, while the picker below
                // accepts Offered.
                // QA renders: no candidate counts as a duplicate.
                PrideRen.Core.Models.ApplicationIdentity BuildQaExecutablePath(string name) => new(name + UiStrings.ExecutableExtension(),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), name, name + UiStrings.ExecutableExtension()));
                // An injected process provider is used when present, otherwise a new Windows
                // provider is created. Both picker view models below share it.
                var processProvider = applicationProcessProvider ?? new PrideRen.Windows.SystemServices.WindowsApplicationProcessProvider();
                // The scope window gets two fixed sample candidates, while the picker window gets
                // only a fresh view model built with the same arguments.
                var scopePicker = new ApplicationPickerViewModel(processProvider, static _ => false, static _ => null, null, false, false);
                var scopeWindow = ApplicationScopeWindow.CreateForQaRender([
                    new ApplicationCandidate(BuildQaExecutablePath(UiStrings.FirstSampleApplication()), UiStrings.FirstSampleApplicationName()),
                    new ApplicationCandidate(BuildQaExecutablePath(UiStrings.SecondSampleApplication()), UiStrings.SecondSampleApplicationName())
                ], scopePicker);
                ImageExporter.Save(scopeWindow, Path.Combine(currentName, UiStrings.ApplicationScopeImageFile()));
                scopeWindow.Close();
                var pickerWindow = ApplicationPickerWindow.CreateForQaRender(new ApplicationPickerViewModel(processProvider, static _ => false, static _ => null, null, false, false));
                ImageExporter.Save(pickerWindow, Path.Combine(currentName, UiStrings.ApplicationPickerImageFile()));
                pickerWindow.Close();
            }
            if (names.Contains(UiStrings.AutomationPickersArgument(), StringComparer.OrdinalIgnoreCase))
            {
                if (settingsWindow.DataContext is SettingsViewModel automationSettings)
                {
                    var typePicker = new AutomationTypePickerWindow(automationSettings.Automations);
                    ImageExporter.Save(typePicker, Path.Combine(currentName, UiStrings.AutomationTypeImageFile()));
                    typePicker.Close();
                    // The primary note is assigned by position, so it goes to the first monitor in
                    // the automation list and every other monitor gets an empty note.
                    var scheduleTargets = new AutomationScheduleTargetWindow(automationSettings.Monitors.Select(static (v, index) => new ScheduleTargetOption(v.Id, v.DisplayName, true, index == 0 ? UiStrings.PrimaryScheduleTargetNote() : string.Empty)).ToArray());
                    ImageExporter.Save(scheduleTargets, Path.Combine(currentName, UiStrings.ScheduleTargetImageFile()));
                    scheduleTargets.Close();
                }
            }
            if (names.Contains(UiStrings.AboutArgument(), StringComparer.OrdinalIgnoreCase))
            {
                var about = new AboutWindow();
                // The version shown comes from selectedSettingsTarget, and the body text is then
                // replaced with the translated about text.
                about.ApplyVersion(selectedSettingsTarget);
                about.BodyText.Text = Localizer.Translate(UiStrings.AboutBody());
                ImageExporter.Save(about, Path.Combine(currentName, UiStrings.AboutImageFile()));
                about.Close();
            }
            if (names.Contains(UiStrings.OsdArgument(), StringComparer.OrdinalIgnoreCase))
            {
                // Brightness uses Math.Round's default rounding to even, so 72.5 becomes 72 and
                // 73.5 becomes 74. Monitors without brightness support are left out.
                var osd = new OsdWindow
                {
                    DataContext = mainViewModel.Monitors.Where(v => v.SupportsBrightness)
                        .Select(v => new OsdMonitorEntry(v.Name, (int)Math.Round(v.Brightness)))
                        .ToArray()
                };
                osd.ShowNearBottom();
                ImageExporter.Save(osd, Path.Combine(currentName, UiStrings.OsdImageFile()));
                osd.Close();
            }
            if (names.Contains(UiStrings.IdentifyArgument(), StringComparer.OrdinalIgnoreCase))
            {
                // With no monitors, the identify capture is skipped without error, unlike earlier
                // branches that throw when no monitor is found.
                var identifyMonitor = mainViewModel.Monitors.FirstOrDefault();
                if (identifyMonitor != null)
                {
                    var identify = new IdentifyWindow
                    {
                        DataContext = new IdentifyContent(identifyMonitor.WindowsDisplayNumber, identifyMonitor.Name)
                    };
                    ImageExporter.Save(identify, Path.Combine(currentName, UiStrings.IdentifyImageFile()));
                    identify.Close();
                }
            }
            if (chillPending)
            {
                // The close demo gets the capture directory and runs after every other capture, so
                // closing the settings window cannot affect the earlier images.
                await CaptureSettingsCloseDemoAsync(currentName);
            }
            // Every path that gets past the capture directory check ends here or in one of the
            // earlier Shutdown calls. An exception thrown above skips this call.
            Shutdown();
        }
    }
}
