/*
 * Hosts the application object's glue between the view models, windows and background services,
 * most of it held in nullable fields that stay null until initialization assigns them.
 * Command-line arguments are turned into a command string by ResolveCommand and carried out by
 * DispatchCommand, which applies presets, sets a monitor's brightness, opens settings or shows the
 * flyout. The flyout, settings window and on-screen display are driven from here, and each method
 * first checks that the state it needs exists, returning quietly or throwing if it does not.
 * Static helpers choose the startup, window placement and distribution-channel services from the
 * storage layout and run flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Adapters;
using App.Desktop;
using App.Settings;
using App.SingleInstance;
using Monitoring;
using PrideRen.App.Mvvm;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.App.SystemServices;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows.SystemServices;
using Localizer = App.Desktop.Localizer;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App;

public partial class App : global::System.Windows.Application
{
    private SingleInstanceGuard? singleInstanceGuard;
    private string? primaryDisplayDeviceName;
    private HotKeyManager? trayIcon;
    private FlyoutWindow? flyoutWindow;
    private SettingsWindow? settingsWindow;
    private MainViewModel? mainViewModel;
    private AppSettings? appSettings;
    private ISettingsStore? settingsStore;
    private SequencedSettingsStore? sequencedSettingsStore;
    private IMonitorControlService? monitorControlService;
    private ChillBrightnessControlService? chillBrightnessControl;
    private IStartupService? startupService;
    private ILocalLog? localLog;
    private JsonMonitorSnapshotCache? monitorSnapshotCache;
    private HotkeyManager? hotkeyManager;
    private OsdPresenter? osdOverlay;
    private NotificationAreaController? identifyOverlay;
    private SleepBlocker? sleepBlocker;
    private SleepPreventionScheduler? sleepPreventionScheduler;
    private PresetCommandHandler? powerAutomation;
    private SessionSwitchHandler? sessionSwitchHandler;
    private ChillModeScheduler? resumeAutomation;
    private ApplicationLayerCoordinator? applicationLayerCoordinator;
    private StateLayerCoordinator? stateLayerCoordinator;
    private MonitorSnapshotProvider? monitorSnapshotProvider;
    private IApplicationProcessProvider? applicationProcessProvider;
    private IApplicationLayerController? applicationLayerController;
    private Task? initializationTask;
    private bool isExiting;
    private DisplayChangeDebouncer? displayChangeDebouncer;
    private DeviceNameWatcher? primaryDisplayWatcher;
    private BrightnessScheduler? brightnessScheduler;
    private string? selectedSettingsTarget;
    private bool startupCancelled;
    /// <summary>
    /// Created eagerly and readonly, unlike the nullable service fields, so these exist before
    /// initialization runs.
    /// </summary>
    private readonly IWriteJournal writeJournal = new InMemoryWriteJournal();
    private readonly RunOnceGate snapshotStore = new();
    private readonly RefreshReporter refreshReporter = new();
    private readonly ExclusiveGate sessionSwitchGate = new();
    private readonly CancellationTokenSource shutdownCts = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside TrySetResult
    /// on the thread that completes the refresh.
    /// </summary>
    private readonly TaskCompletionSource initialRefreshReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Keys match case-insensitively. It holds the last indicator per key so that each newly built
    /// settings view model can be seeded with the current indicators.
    /// </summary>
    private readonly Dictionary<string, AutomationIndicator> automationIndicators = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan BackgroundTaskTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SettingsFlushTimeout = TimeSpan.FromSeconds(5);
    private int osdGeneration;
    private bool startedInBackground;

    /// <summary>
    /// Presses the flyout's target button through UI Automation rather than calling its handler
    /// directly. It throws InvalidOperationException with a localized message whenever the flyout
    /// is missing, the button is missing or disabled, or no usable pattern exists.
    /// </summary>
    private void InvokeFlyoutButton()
    {
        if (flyoutWindow is null || mainViewModel is null)
            throw new InvalidOperationException(UiStrings.FlyoutNotReady());

        // SingleOrDefault also throws if more than one descendant button satisfies
        // IsFlyoutTargetButton, so the predicate must match exactly one button.
        var button = EnumerateDescendants<ButtonBase>(flyoutWindow).SingleOrDefault(IsFlyoutTargetButton)
            ?? throw new InvalidOperationException(UiStrings.FlyoutButtonMissing());
        if (!button.IsEnabled)
            throw new InvalidOperationException(UiStrings.FlyoutButtonDisabled());

        var peer = UIElementAutomationPeer.CreatePeerForElement(button);
        if (peer is null)
        {
            // When the element yields no peer, one is built from the concrete button type. Other
            // ButtonBase subclasses keep a null peer and fail below.
            if (button is ToggleButton toggleButton)
                peer = new ToggleButtonAutomationPeer(toggleButton);
            else if (button is Button plainButton)
                peer = new ButtonAutomationPeer(plainButton);
        }

        if (peer is null)
            throw new InvalidOperationException(UiStrings.FlyoutButtonNoAutomationPeer());

        // The Invoke pattern is tried first; it raises the button's normal click path.
        if (peer.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoker)
        {
            invoker.Invoke();
            return;
        }

        // For a toggle-only peer, Toggle changes just the checked state, so the command is
        // executed separately. CanExecute is checked before toggling so the checked state is not
        // changed when the command cannot run.
        if (peer.GetPattern(PatternInterface.Toggle) is IToggleProvider toggler)
        {
            var command = button.Command;
            if (command is null || !command.CanExecute(button.CommandParameter))
                throw new InvalidOperationException(UiStrings.FlyoutButtonCommandUnavailable());

            toggler.Toggle();
            command.Execute(button.CommandParameter);
            return;
        }

        throw new InvalidOperationException(UiStrings.FlyoutButtonNotInvokable());
    }

    /// <summary>
    /// Returns false for an empty map even though no value differs. Example: {A:50, B:50} with 50
    /// gives true, and {A:50, B:40} gives false.
    /// </summary>
    private static bool AllValuesMatch(IReadOnlyDictionary<string, uint> values, uint expected)
    {
        return values.Count > 0 && values.Values.All(value => value == expected);
    }

    /// <summary>
    /// Equal counts plus every right entry being found in left with the same value means both maps
    /// hold exactly the same pairs. Example: {A:10} against {A:10, B:20} fails on the count check
    /// alone.
    /// </summary>
    private static bool SameBrightnessMap(IReadOnlyDictionary<string, uint> left, IReadOnlyDictionary<string, uint> right)
    {
        return left.Count == right.Count
            && right.All(pair => left.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    /// <summary>
    /// The out value is set to Displays before parsing, so callers get Displays on a prefix
    /// mismatch. SettingsSections.TryParse may overwrite it when only the suffix fails.
    /// </summary>
    internal static bool TryParseSettingsRoute(string route, out SettingsSection section)
    {
        section = SettingsSection.Displays;
        // The prefix comparison ignores case. Only the text after the prefix reaches
        // SettingsSections.TryParse.
        return route.StartsWith(UiStrings.SettingsRoutePrefix(), StringComparison.OrdinalIgnoreCase)
            && SettingsSections.TryParse(route.Substring(UiStrings.SettingsRoutePrefix().Length), out section);
    }

    internal static WindowPlacementService CreateWindowPlacementService(
        bool firstRun,
        bool isSimulation,
        bool skipRestore,
        Action<string>? diagnosticCallback = null,
        IWindowPlacementBackend? backend = null,
        IApplicationLauncher? launcher = null)
    {
        // A real placement service is built only when the run is not a first run, not a simulation
        // and not asked to skip restore. Any one of those flags yields the no-op service.
        if (!(firstRun || isSimulation || skipRestore))
        {
            // Callers such as tests may inject a backend and launcher. Otherwise the Windows
            // backend and a launcher adapter built with two null arguments are used.
            var placementBackend = backend ?? new WindowsWindowPlacementBackend();
            var applicationLauncher = launcher ?? new ApplicationLauncherAdapter(null, null);
            return new WindowPlacementService(
                placementBackend,
                null,
                null,
                6,
                diagnosticCallback,
                applicationLauncher,
                null,
                null,
                null,
                null);
        }

        return new NoOpWindowPlacementService();
    }

    /// <summary>
    /// The source is changed in place before copying: legacy migration runs, then imported
    /// window-launch consent is cleared. The target therefore receives the processed values. Both
    /// arguments must be non-null.
    /// </summary>
    internal static void MergeSettings(AppSettings target, AppSettings source)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        JsonSettingsStore.MigrateLegacySettings(source);
        JsonSettingsStore.ClearImportedWindowLaunchConsent(source);
        target.CopyFrom(source);
    }

    internal static nint GetFlyoutHandle(FlyoutWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // EnsureHandle creates the native window handle if the window has not been shown yet, so a
        // handle is returned even before the first Show.
        return new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
    }

    /// <summary>
    /// Arguments are checked in a fixed priority order: initialize flag, preset, brightness,
    /// settings, background, then the default show-window command. With both a background argument
    /// and a preset argument present, the preset command wins. Only the first argument with a given
    /// prefix is used.
    /// </summary>
    internal static string ResolveCommand(string[] args)
    {
        if (Timeouts.HasInitializeFlag(args))
            return UiStrings.InitializeCommand();

        var presetArgument = args.FirstOrDefault(arg =>
            arg.StartsWith(UiStrings.PresetArgumentPrefix(), StringComparison.OrdinalIgnoreCase));
        if (presetArgument is not null)
            return UiStrings.PresetCommandPrefix() + presetArgument.Substring(UiStrings.PresetArgumentPrefix().Length);

        var brightnessArgument = args.FirstOrDefault(arg =>
            arg.StartsWith(UiStrings.BrightnessArgumentPrefix(), StringComparison.OrdinalIgnoreCase));
        if (brightnessArgument is not null)
            return UiStrings.BrightnessCommandPrefix() + brightnessArgument.Substring(UiStrings.BrightnessArgumentPrefix().Length);

        if (args.Contains(UiStrings.SettingsArgument(), StringComparer.OrdinalIgnoreCase))
            return UiStrings.SettingsCommand();

        if (args.Contains(UiStrings.BackgroundArgument(), StringComparer.OrdinalIgnoreCase))
            return UiStrings.BackgroundCommand();

        return UiStrings.ShowWindowCommand();
    }

    /// <summary>
    /// Commands are compared case-insensitively, and any command that matches nothing falls through
    /// to showing the launched window.
    /// </summary>
    private void DispatchCommand(string command)
    {
        if (Timeouts.TryRunInitialize(command, StartInitializationOnce))
            return;

        if (string.Equals(command, UiStrings.ShowWindowCommand(), StringComparison.OrdinalIgnoreCase))
        {
            ShowLaunchedWindow();
            return;
        }

        if (string.Equals(command, UiStrings.SettingsCommand(), StringComparison.OrdinalIgnoreCase))
        {
            OpenSettings();
            return;
        }

        // The background command deliberately does nothing here, leaving the app running without
        // any window.
        if (string.Equals(command, UiStrings.BackgroundCommand(), StringComparison.OrdinalIgnoreCase))
            return;

        if (command.StartsWith(UiStrings.PresetCommandPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            var presetName = command.Substring(UiStrings.PresetCommandPrefix().Length);
            var preset = mainViewModel?.Presets.FirstOrDefault(p =>
                string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));
            if (preset is not null)
            {
                // The preset task is discarded, so its failures are not observed by this method.
                // The null-forgiving access is reached only when a preset was found, which needs
                // mainViewModel.
                _ = mainViewModel!.ApplyPresetAsync(preset, WriteOrigin.User);
                return;
            }

            // Also reached when mainViewModel is still null, since no preset can then be found.
            localLog?.Error(
                UiStrings.CommandLogTitle(),
                UiStrings.PresetNotFoundPrefix() + presetName + UiStrings.NotFoundSuffix(),
                null);
            return;
        }

        if (command.StartsWith(UiStrings.BrightnessCommandPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            var value = command.Substring(UiStrings.BrightnessCommandPrefix().Length);
            // The last colon splits the monitor key from the value, so a key may itself contain
            // colons. Example: "Desk:Left:75" gives key "Desk:Left" and brightness 75.
            var separator = value.LastIndexOf(':');
            // Rejects a missing colon (-1), an empty key (0), a non-numeric or negative value
            // (uint parse fails) and anything above 100.
            if (separator <= 0 || !uint.TryParse(value.Substring(separator + 1), out var brightness) || brightness > 100)
            {
                localLog?.Error(
                    UiStrings.CommandLogTitle(),
                    UiStrings.InvalidBrightnessPrefix() + value + UiStrings.InvalidBrightnessSuffix(),
                    null);
                return;
            }

            var monitorKey = value.Substring(0, separator);
            // A monitor is matched by Id first and only then by display name, both ignoring case.
            var monitor = mainViewModel?.Monitors.FirstOrDefault(m =>
                    string.Equals(m.Id, monitorKey, StringComparison.OrdinalIgnoreCase))
                ?? mainViewModel?.Monitors.FirstOrDefault(m =>
                    string.Equals(m.Name, monitorKey, StringComparison.OrdinalIgnoreCase));
            if (monitor is not null)
            {
                // ArmBrightnessInput is called before each Brightness assignment here, the same
                // way AdjustBrightnessAsync does it.
                monitor.ArmBrightnessInput();
                monitor.Brightness = brightness;
                return;
            }

            localLog?.Error(
                UiStrings.CommandLogTitle(),
                UiStrings.MonitorNotFoundPrefix() + monitorKey + UiStrings.NotFoundSuffix(),
                null);
            return;
        }

        ShowLaunchedWindow();
    }

    private void PrepareFlyoutNearTray()
    {
        if (flyoutWindow is null)
            return;

        // The window is shown, laid out and hidden once so it has a native handle and measured
        // size before ShowNearNotificationArea positions it.
        flyoutWindow.AutoHide = true;
        flyoutWindow.ShowInTaskbar = false;
        flyoutWindow.Show();
        flyoutWindow.UpdateLayout();
        flyoutWindow.Hide();
        flyoutWindow.ShowNearNotificationArea();
    }

    private void ToggleFlyout()
    {
        if (flyoutWindow is null)
            return;

        if (flyoutWindow.IsVisible)
        {
            // Hiding resets the same tray-style flags as opening does, so the next show starts
            // from the flyout state.
            flyoutWindow.AutoHide = true;
            flyoutWindow.ShowInTaskbar = false;
            flyoutWindow.Hide();
            return;
        }

        PrepareFlyoutNearTray();
    }

    private Task ApplyPresetOnUiAsync(Preset preset)
    {
        // InvokeAsync with an async lambda produces a task of a task. Unwrap makes the returned
        // task finish when the preset has been applied, not merely when it has been scheduled on
        // the dispatcher.
        return Dispatcher.InvokeAsync(async () =>
        {
            if (mainViewModel is not null)
                await mainViewModel.ApplyPresetAsync(preset, WriteOrigin.User);
        }).Task.Unwrap();
    }

    private Task ApplyPresetByGuidAsync(Guid presetId)
    {
        return mainViewModel?.ApplyPresetByIdAsync(presetId, WriteOrigin.User) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Runs synchronously and always returns a completed task. The signature lets it be used where
    /// an asynchronous delegate is expected.
    /// </summary>
    private Task AdjustBrightnessAsync(int delta)
    {
        if (mainViewModel is null)
            return Task.CompletedTask;

        // While chill mode is active, brightness keys change nothing. They only show an OSD with
        // the configured chill percentage when OSD is enabled.
        if (mainViewModel.IsChillActive)
        {
            if (appSettings?.ShowOsd == true)
            {
                osdOverlay?.ShowPresetOsd(
                    Localizer.Get(UiStrings.ChillOsdTitle()),
                    Localizer.Format(UiStrings.ChillOsdThreshold(), appSettings.ChillBrightnessPercent),
                    PresetApplicationStatus.Success,
                    null);
            }
            return Task.CompletedTask;
        }

        var osdEntries = new List<OsdMonitorEntry>();
        // Only powered-on monitors change. Example: brightness 95 with delta +10 clamps to 100,
        // and 3 with delta -10 clamps to 0.
        foreach (var monitor in mainViewModel.Monitors.Where(static monitor => monitor.IsPowerOn))
        {
            monitor.ArmBrightnessInput();
            monitor.Brightness = Math.Clamp(monitor.Brightness + delta, 0d, 100d);
            // The OSD shows the value rounded to a whole percent after clamping.
            osdEntries.Add(new OsdMonitorEntry(monitor.Name, (int)Math.Round(monitor.Brightness)));
        }

        if (appSettings?.ShowOsd == true)
        {
            // The monitor OSD is requested even when no monitor was powered on and the entry list
            // is empty.
            osdOverlay?.ShowMonitorOsd(osdEntries);
        }

        return Task.CompletedTask;
    }

    private void ShowLaunchedWindow()
    {
        flyoutWindow?.ShowAsLaunchedWindow();
    }

    /// <summary>
    /// Returns the Id of the first monitor whose bounds contain the cursor, or null. Left and top
    /// edges are inclusive and right and bottom edges exclusive, so a point on a shared edge
    /// belongs to one monitor. Monitors without Bounds are skipped.
    /// </summary>
    private string? GetCursorMonitorId()
    {
        if (mainViewModel is null || mainViewModel.Monitors.Count == 0)
            return null;

        var cursor = System.Windows.Forms.Cursor.Position;
        return mainViewModel.Monitors.FirstOrDefault(monitor => monitor.Snapshot.Bounds is { } bounds
            && cursor.X >= bounds.Left && cursor.X < bounds.Right && cursor.Y >= bounds.Top && cursor.Y < bounds.Bottom)?.Id;
    }

    private void ShowDiagnosticLog()
    {
        if (localLog is null)
            return;

        // ShowDialog blocks until the log window closes.
        new DiagnosticLogWindow(localLog.Recent, new AsyncRelayCommand(PromptForExportPathAsync, null)).ShowDialog();
    }

    private void OpenSettings()
    {
        OpenSettingsSection(null);
    }

    /// <summary>
    /// Silently does nothing until every service it passes to the view model has been assigned.
    /// </summary>
    private void OpenSettingsSection(SettingsSection? section)
    {
        if (appSettings is null || settingsStore is null || monitorControlService is null ||
            startupService is null || localLog is null || mainViewModel is null)
            return;

        // The target screen is chosen before the flyout is hidden below. After Hide, IsVisible is
        // false, so the check would always fall back to the cursor position.
        var screen = flyoutWindow?.IsVisible == true
            ? System.Windows.Forms.Screen.FromPoint(ToDrawingPoint(flyoutWindow.PointToScreen(
                new System.Windows.Point(flyoutWindow.ActualWidth / 2d, flyoutWindow.ActualHeight / 2d))))
            : System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);

        if (flyoutWindow is not null)
        {
            flyoutWindow.AutoHide = true;
            flyoutWindow.ShowInTaskbar = false;
            flyoutWindow.Hide();
        }

        // One settings window is reused. The visibility handler is attached once, at creation, and
        // only outside simulation.
        if (settingsWindow is null)
        {
            settingsWindow = new SettingsWindow();
            if (!mainViewModel.IsSimulation)
                settingsWindow.IsVisibleChanged += OnSettingsWindowVisibilityChanged;
        }

        (settingsWindow.DataContext as IDisposable)?.Dispose();

        // A fresh view model is built on every open, after the previous one is disposed. The
        // lambdas read mainViewModel, hotkeyManager and chillBrightnessControl each time they run,
        // so they see later changes.
        var settingsViewModel = new SettingsViewModel(
            appSettings,
            mainViewModel.Monitors,
            settingsStore,
            monitorControlService,
            startupService,
            localLog,
            new Action(ApplySettingsChanges),
            new Func<Task<string?>>(PromptForExportPathAsync),
            new Func<Task<string?>>(ExportSettingsAsync),
            new Func<Task<bool>>(ImportSettingsAsync),
            null,
            null,
            mainViewModel.IsSimulation ? null : new Func<Task<UpdateInfo?>>(CheckForUpdatesManuallyAsync),
            new Action(IdentifyDisplays),
            null,
            null,
            null,
            new Func<Task<SettingsDisplayRefreshResult>>(RefreshDisplaysFromSettingsAsync),
            mainViewModel.IsDetecting,
            applicationProcessProvider,
            applicationLayerController,
            null,
            selectedSettingsTarget,
            null,
            () => mainViewModel.IsDetecting,
            () => mainViewModel.Monitors.Select(monitor => monitor.Id).ToArray(),
            monitorId => chillBrightnessControl is not null && chillBrightnessControl.TryGetCapturedBrightness(monitorId, out var baseline) ? baseline : null,
            new Func<Preset, Task>(ApplyPresetOnUiAsync),
            () => hotkeyManager?.DeferredGestures ?? Array.Empty<string>(),
            new Func<IReadOnlyList<CapturedWindowPlacement>>(CaptureWindowPlacements));

        // Replays cached indicators, because the new view model has not seen updates made while no
        // settings view model existed.
        foreach (var (key, indicator) in automationIndicators)
        {
            settingsViewModel.Automations?.SetMonitorIndicator(key, indicator);
        }

        // The section is set before the view model becomes the DataContext, so the window opens
        // directly on that section.
        if (section.HasValue)
            settingsViewModel.SelectedSection = section.GetValueOrDefault();

        settingsWindow.DataContext = settingsViewModel;
        settingsWindow.ShowOnScreen(screen.WorkingArea);
    }

    /// <summary>
    /// Returns an empty list when there is no view model or no monitor.
    /// </summary>
    private IReadOnlyList<CapturedWindowPlacement> CaptureWindowPlacements()
    {
        if (mainViewModel is null)
            return Array.Empty<CapturedWindowPlacement>();

        var snapshots = mainViewModel.Monitors.Select(monitor => monitor.Snapshot).ToArray();
        if (snapshots.Length == 0)
            return Array.Empty<CapturedWindowPlacement>();

        // Simulation returns three sample placements. The first two go on the first monitor and
        // the third on the second monitor, or on the first when only one exists.
        if (mainViewModel.IsSimulation)
        {
            var firstMonitorId = snapshots[0].Identity.StableId;
            var secondMonitorId = snapshots.Length > 1 ? snapshots[1].Identity.StableId : firstMonitorId;
            return new[]
            {
                new CapturedWindowPlacement(
                    new WindowPlacementApplicationIdentity(
                        WindowPlacementIdentityKind.ExactPath,
                        UiStrings.SampleWindow1Identity(),
                        string.Empty,
                        string.Empty,
                        UiStrings.SampleWindow1Name()),
                    UiStrings.SampleWindow1Title(),
                    firstMonitorId,
                    UiStrings.SampleWindow1Placement()),
                new CapturedWindowPlacement(
                    new WindowPlacementApplicationIdentity(
                        WindowPlacementIdentityKind.ExactPath,
                        UiStrings.SampleWindow2Identity(),
                        string.Empty,
                        string.Empty,
                        UiStrings.SampleWindow2Name()),
                    UiStrings.SampleWindow2Title(),
                    firstMonitorId,
                    UiStrings.SampleWindow2Placement()),
                new CapturedWindowPlacement(
                    new WindowPlacementApplicationIdentity(
                        WindowPlacementIdentityKind.ExactPath,
                        UiStrings.SampleWindow3Identity(),
                        string.Empty,
                        string.Empty,
                        UiStrings.SampleWindow3Name()),
                    UiStrings.SampleWindow3Title(),
                    secondMonitorId,
                    UiStrings.SampleWindow3Placement()),
            };
        }

        return WindowPlacementSnapshotCapturer.Capture(new WindowsWindowPlacementBackend(), snapshots);
    }

    private void OnSettingsVisibleChanged(object? sender, EventArgs e)
    {
        // Refreshes the settings monitor list only when the window has just become visible and
        // holds a SettingsViewModel.
        if (mainViewModel is null ||
            settingsWindow?.IsVisible != true ||
            settingsWindow.DataContext is not SettingsViewModel settingsViewModel)
            return;

        settingsViewModel.UpdateMonitors(mainViewModel.Monitors, true);
    }

    private static System.Drawing.Point ToDrawingPoint(System.Windows.Point point)
    {
        // Math.Round uses banker's rounding by default, so 10.5 becomes 10 and 11.5 becomes 12.
        return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
    }

    /// <summary>
    /// Passed to the settings view model as a callback, so the theme, sleep prevention, settings
    /// reload, localization, hotkeys and application-layer rules are re-applied each time it calls
    /// back.
    /// </summary>
    private void ApplySettingsChanges()
    {
        if (appSettings is null || mainViewModel is null)
            return;

        ThemeManager.ApplyTheme(appSettings.Theme);
        sleepPreventionScheduler?.RunExclusive();
        mainViewModel.ReloadSettings();
        mainViewModel.RefreshLocalization();
        hotkeyManager?.RegisterAll();
        applicationLayerCoordinator?.Reevaluate();
    }

    private void CompleteMonitorRefresh(MonitorRefreshCompletion completion)
    {
        // The first usable refresh releases the waiters for ready monitors before the completion
        // is reported.
        if (completion.Result == MonitorRefreshResult.Usable)
            initialRefreshReady.TrySetResult();
        // Every completion is reported, usable or not. TrySetResult makes later usable refreshes
        // harmless no-ops on the already completed source.
        refreshReporter.OnRefreshCompleted(completion);
    }

    private void SetAutomationIndicator(string key, AutomationIndicator? indicator)
    {
        // Marshals the update onto the UI dispatcher, so callers on background threads can report
        // indicators.
        DispatcherRunner.InvokeOnDispatcher(Dispatcher, key, indicator!, ApplyAutomationIndicator);
    }

    /// <summary>
    /// A null indicator clears the key. Before mainViewModel exists, updates are dropped and not
    /// cached.
    /// </summary>
    private void ApplyAutomationIndicator(string key, AutomationIndicator? indicator)
    {
        if (mainViewModel is null)
            return;

        mainViewModel.SetAutomationIndicator(key, indicator);
        if (indicator is null)
            automationIndicators.Remove(key);
        else
            automationIndicators[key] = indicator;

        if (settingsWindow?.DataContext is SettingsViewModel settingsViewModel)
            settingsViewModel.Automations?.SetMonitorIndicator(key, indicator);
    }

    /// <summary>
    /// The first call stores the task returned by RunShutdownSequenceAsync. Any later call sees a
    /// non-null task and returns without starting it again.
    /// </summary>
    private void StartInitializationOnce()
    {
        if (initializationTask is not null)
            return;

        initializationTask = RunShutdownSequenceAsync();
    }

    /// <summary>
    /// True only when all four flags are false.
    /// </summary>
    internal static bool AllFlagsClear(bool first, bool second, bool third, bool fourth)
    {
        return !first && !second && !third && !fourth;
    }

    internal static IStartupService ResolveStartupService(StorageLayout context, IStartupService startupService)
    {
        // A standard install uses the given service unchanged.
        if (!context.HasAnyFlag)
            return startupService;

        // In portable and isolated runs, a separate startup service is seeded with the real
        // service's current IsEnabled value.
        IStartupService fixedStartupService = new global::App.Desktop.StartupService(startupService.IsEnabled);
        return fixedStartupService;
    }

    internal static DistributionChannel ResolveDistributionChannel(StorageLayout context, Func<DistributionChannel> channelFactory)
    {
        // The factory is only invoked for a standard install. Portable and isolated runs always
        // report Portable.
        if (!context.HasAnyFlag)
            return channelFactory();

        return DistributionChannel.Portable;
    }
}
