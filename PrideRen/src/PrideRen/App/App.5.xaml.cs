/*
 * Turns command-line arguments into target strings and carries them out: showing the flyout,
 * opening settings, applying a preset or setting one monitor's brightness. Any target it does not
 * recognise falls back to showing the main window. It manages the flyout and a single reused
 * settings window. Each time settings opens, it builds a fresh view model and replays the cached
 * automation indicator states into it. Indicator changes, refreshes and scheduler rebuilds are
 * marshalled to the dispatcher or run under gates. OnExit unsubscribes from static system events
 * and disposes the owned components.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Adapters;
using App.SingleInstance;
using StringTables;
using PrideRen.App.SystemServices;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows.SystemServices;

namespace PrideRen.App;

public partial class App : Application
{
    private SingleInstanceGuard? _singleInstance;
    private string? _currentInstanceId;
    private MonitorWindowHost? _monitorWindowHost;
    private FlyoutWindow? _flyoutWindow;
    private SettingsWindow? _settingsWindow;
    private MainViewModel? _mainViewModel;
    private AppSettings? _settings;
    private ISettingsStore? _settingsStore;
    private IMonitorControlService? _monitorService;
    private IStartupService? _startupService;
    private ILocalLog? _localLog;
    private readonly IWriteJournal _writeJournal = new InMemoryWriteJournal();
    private JsonMonitorSnapshotCache? _monitorSnapshotCache;
    private BrightnessScheduler? _brightnessScheduler;
    /// <summary>
    /// Holds the latest indicator for each automation key, compared case-insensitively.
    /// OpenSettings copies these into each new settings view model, so it shows current state
    /// without waiting for the next change.
    /// </summary>
    private readonly Dictionary<string, ReleaseVisibilityOption> _automationIndicatorStates = new(StringComparer.OrdinalIgnoreCase);
    private RefreshStore<BrightnessScheduler>? _schedulerRefreshStore;
    private readonly AsyncGate _gate = new();
    private readonly RefreshGate _refreshGate = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever thread
    /// completes this source.
    /// </summary>
    private readonly TaskCompletionSource _settingsShutdownTransition = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private FlyoutController? _flyoutController;
    private SettingsWindowFactory? _settingsWindowFactory;
    private NotificationAreaController? _notificationAreaController;
    private SleepPreventionController? _sleepPreventionController;
    private PreventSleepScheduler? _preventSleepScheduler;
    private PresetCommandHandler? _presetCommandHandler;
    private SessionSwitchHandler? _sessionSwitchHandler;
    private ResumeCoordinator? _resumeCoordinator;
    private ApplicationLayerCoordinator? _applicationLayerCoordinator;
    private StateLayerCoordinator? _stateLayerCoordinator;
    private IMonitorSnapshotSource? _monitorSnapshotSource;
    private IApplicationProcessProvider? _applicationProcessProvider;
    private IApplicationLayerController? _applicationLayerController;
    private Task? _overviewCacheWriteTask;
    private bool _shuttingDown;
    private readonly CancellationTokenSource _shutdownTokenSource = new();
    private DisplayChangeDebouncer? _displayChangeDebouncer;
    private DeviceNameWatcher? _deviceNameWatcher;
    private int _refreshCount;

    /// <summary>
    /// Checks run in a fixed order of precedence: special request, then the first preset argument,
    /// then the first brightness argument, then settings, then silent, and finally show. For
    /// example, arguments holding both a silent flag and a preset argument resolve to the preset
    /// target. HandleTarget reads these target strings back using the matching prefixes.
    /// </summary>
    internal static string ResolveArgumentTarget(string[] args)
    {
        if (Timeouts.IsSpecialRequest(args))
            return StringTable.SpecialTarget();

        string? presetArgument = args.FirstOrDefault(arg =>
            arg.StartsWith(StringTable.PresetArgumentPrefix(), StringComparison.OrdinalIgnoreCase));
        if (presetArgument != null)
            return StringTable.PresetTargetPrefix() + presetArgument.Substring(StringTable.PresetArgumentPrefix().Length);

        string? brightnessArgument = args.FirstOrDefault(arg =>
            arg.StartsWith(StringTable.BrightnessArgumentPrefix(), StringComparison.OrdinalIgnoreCase));
        if (brightnessArgument != null)
            return StringTable.BrightnessTargetPrefix() + brightnessArgument.Substring(StringTable.BrightnessArgumentPrefix().Length);

        if (args.Contains(StringTable.SettingsArgument(), StringComparer.OrdinalIgnoreCase))
            return StringTable.SettingsTarget();

        if (args.Contains(StringTable.SilentArgument(), StringComparer.OrdinalIgnoreCase))
            return StringTable.SilentTarget();

        return StringTable.ShowTarget();
    }

    internal static bool TryParseSectionTarget(string target, out SettingsSection section)
    {
        // The section is set to Displays before the test, so callers get Displays whenever this
        // returns false. A true result needs both the prefix and a parsable remainder.
        section = SettingsSection.Displays;
        return target.StartsWith(StringTable.SectionTargetPrefix(), StringComparison.OrdinalIgnoreCase)
            && SettingsSections.TryParse(target.Substring(StringTable.SectionTargetPrefix().Length), out section);
    }

    private void HandleTarget(string target)
    {
        // The special-target hook gets the first chance at every target, before any of the plain
        // comparisons below.
        if (Timeouts.TryHandleSpecialTarget(target, StartOverviewCacheWrite))
            return;

        if (string.Equals(target, StringTable.ShowTarget(), StringComparison.OrdinalIgnoreCase))
        {
            ShowMainWindow();
            return;
        }

        if (string.Equals(target, StringTable.SettingsTarget(), StringComparison.OrdinalIgnoreCase))
        {
            OpenSettings();
            return;
        }

        // The silent target deliberately does nothing; it is the only recognised target that shows
        // no window.
        if (string.Equals(target, StringTable.SilentTarget(), StringComparison.OrdinalIgnoreCase))
            return;

        if (target.StartsWith(StringTable.PresetTargetPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            string presetName = target.Substring(StringTable.PresetTargetPrefix().Length);
            // The name match ignores case and takes the first preset when names repeat. If the
            // view model is null the lookup yields null, and the not-found error is logged.
            Preset? preset = _mainViewModel?.Presets.FirstOrDefault(p =>
                string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));
            if (preset is not null)
            {
                // The returned task is not awaited, so this method returns before the preset has
                // been written.
                _mainViewModel!.ApplyPresetAsync(preset, WriteOrigin.User);
                return;
            }

            _localLog?.Error(StringTable.CommandLogCategory(),
                StringTable.PresetNotFoundPrefix() + presetName + StringTable.NotFoundSuffix(), null);
            return;
        }

        if (target.StartsWith(StringTable.BrightnessTargetPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            string value = target.Substring(StringTable.BrightnessTargetPrefix().Length);
            // LastIndexOf lets the monitor key itself contain colons. For example, "A:B:75" gives
            // key "A:B" and brightness 75. "75" (separator -1) and ":75" (separator 0) are
            // rejected, and so are "X:101" and "X:-5", which fail the range check or uint parsing.
            int separator = value.LastIndexOf(':');
            if (separator <= 0 || !uint.TryParse(value.Substring(separator + 1), out uint brightness) || brightness > 100u)
            {
                _localLog?.Error(StringTable.CommandLogCategory(),
                    StringTable.InvalidBrightnessPrefix() + value + StringTable.InvalidBrightnessSuffix(), null);
                return;
            }

            string monitorKey = value.Substring(0, separator);
            // A match on Id is searched across all monitors before any match on Name, so an Id
            // wins over another monitor with the same display name.
            MonitorItemViewModel? monitor =
                _mainViewModel?.Monitors.FirstOrDefault(m => string.Equals(m.Id, monitorKey, StringComparison.OrdinalIgnoreCase))
                ?? _mainViewModel?.Monitors.FirstOrDefault(m => string.Equals(m.Name, monitorKey, StringComparison.OrdinalIgnoreCase));
            if (monitor != null)
            {
                // ArmBrightnessInput is called before Brightness is assigned, the same order
                // AdjustBrightnessAsync uses.
                monitor.ArmBrightnessInput();
                monitor.Brightness = brightness;
                return;
            }

            _localLog?.Error(StringTable.CommandLogCategory(),
                StringTable.MonitorNotFoundPrefix() + monitorKey + StringTable.NotFoundSuffix(), null);
            return;
        }

        // Targets matching none of the forms above open the main window rather than being ignored.
        ShowMainWindow();
    }

    private void ShowFlyout()
    {
        if (_flyoutWindow is null)
            return;

        // Show followed by UpdateLayout forces a WPF layout pass, so the window has measured
        // sizes. It is hidden again before ShowNearNotificationArea positions it.
        _flyoutWindow.AutoHide = true;
        _flyoutWindow.ShowInTaskbar = false;
        _flyoutWindow.Show();
        _flyoutWindow.UpdateLayout();
        _flyoutWindow.Hide();
        _flyoutWindow.ShowNearNotificationArea();
    }

    private void ToggleFlyout()
    {
        if (_flyoutWindow is null)
            return;

        // Hiding resets the same AutoHide and taskbar flags that OpenSettings sets when it hides
        // the flyout.
        if (_flyoutWindow.IsVisible)
        {
            _flyoutWindow.AutoHide = true;
            _flyoutWindow.ShowInTaskbar = false;
            _flyoutWindow.Hide();
            return;
        }

        ShowFlyout();
    }

    private Task ApplyPresetByIdAsync(Guid presetId)
    {
        Preset? preset = _mainViewModel?.Presets.FirstOrDefault(p => p.Id == presetId);
        // An unknown id is ignored and returns a completed task, without logging.
        if (preset is not null)
            return _mainViewModel!.ApplyPresetAsync(preset, WriteOrigin.User);

        return Task.CompletedTask;
    }

    private Task AdjustBrightnessAsync(int delta)
    {
        if (_mainViewModel == null)
            return Task.CompletedTask;

        // Every adjustable monitor is written, and an OSD entry is recorded whether or not the OSD
        // is shown. Example: brightness 95 with delta +10 clamps to 100; a value of 99.6 appears
        // in the OSD as 100. The writes go through the Brightness setter, so the returned task is
        // already complete.
        var entries = new List<OsdMonitorEntry>();
        foreach (MonitorItemViewModel monitor in _mainViewModel.Monitors.Where(IsBrightnessAdjustable))
        {
            monitor.ArmBrightnessInput();
            monitor.Brightness = Math.Clamp(monitor.Brightness + delta, 0d, 100d);
            entries.Add(new OsdMonitorEntry(monitor.Name, (int)Math.Round(monitor.Brightness)));
        }

        // A null settings object counts as OSD disabled.
        if (_settings?.ShowOsd ?? false)
            _settingsWindowFactory?.ShowOsd(entries);

        return Task.CompletedTask;
    }

    private void ShowMainWindow()
    {
        _flyoutWindow?.ShowAsLaunchedWindow();
    }

    private void OpenSettings()
    {
        // Settings opens only when every service and the main view model are available; otherwise
        // it returns without a message.
        if (_settings is null || _settingsStore is null || _monitorService is null || _startupService is null || _localLog is null || _mainViewModel == null)
            return;

        // The target screen is found before the flyout is hidden, because after Hide IsVisible is
        // false and the flyout centre could no longer be used. With no visible flyout, the screen
        // under the cursor is used.
        System.Windows.Forms.Screen screen = _flyoutWindow?.IsVisible ?? false
            ? System.Windows.Forms.Screen.FromPoint(ToDrawingPoint(_flyoutWindow.PointToScreen(
                new Point(_flyoutWindow.ActualWidth / 2d, _flyoutWindow.ActualHeight / 2d))))
            : System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);

        if (_flyoutWindow is not null)
        {
            _flyoutWindow.AutoHide = true;
            _flyoutWindow.ShowInTaskbar = false;
            _flyoutWindow.Hide();
        }

        // The window is created once and reused. The visibility handler is attached only at
        // creation, and only outside simulation, so reopening never adds it twice.
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow();
            if (!_mainViewModel.IsSimulation)
                _settingsWindow.IsVisibleChanged += OnSettingsWindowVisibilityChanged;
        }

        // The previous view model is disposed before it is replaced, so only the newest
        // SettingsViewModel stays attached.
        if (_settingsWindow.DataContext is IDisposable previous)
            previous.Dispose();

        var settingsViewModel = new SettingsViewModel(
            _settings, _mainViewModel.Monitors, _settingsStore, _monitorService, _startupService, _localLog,
            ApplySettings, ExportDiagnosticsAsync, ExportLogsAsync, ResetSettingsAsync,
            null, null,
            _mainViewModel.IsSimulation ? null : new Func<Task<UpdateInfo>>(CheckForUpdatesManuallyAsync),
            IdentifyDisplays,
            null, null, null,
            RefreshDisplaysForSettingsAsync,
            _mainViewModel.IsDetecting, _applicationProcessProvider, _applicationLayerController, null);

        foreach (var (target, indicator) in _automationIndicatorStates)
            settingsViewModel.Automations.SetIndicator(target, indicator);

        _settingsWindow.DataContext = settingsViewModel;
        _settingsWindow.ShowOnScreen(screen.WorkingArea);
    }

    private void OnMonitorsRefreshed(object? sender, EventArgs e)
    {
        // Detected monitors are pushed only into a visible settings window whose DataContext is a
        // SettingsViewModel.
        if (_mainViewModel == null || _settingsWindow?.IsVisible != true || _settingsWindow.DataContext is not SettingsViewModel settingsViewModel)
            return;

        settingsViewModel.ApplyDetectedMonitors(_mainViewModel.Monitors, true);
    }

    private static System.Drawing.Point ToDrawingPoint(Point point)
    {
        // Math.Round uses banker's rounding by default, so 10.5 becomes 10 and 11.5 becomes 12.
        return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
    }

    private void ApplySettings()
    {
        if (_settings is null || _mainViewModel == null)
            return;

        ThemeApplier.Apply(_settings.Theme);
        // RefreshAsync is not awaited, so the later steps run without waiting for the sleep
        // scheduler to finish.
        _preventSleepScheduler?.RefreshAsync();
        _mainViewModel.ReloadSettings();
        _mainViewModel.RefreshLocalization();
        _flyoutController?.ReapplyHotkeys();
        _applicationLayerCoordinator?.Reevaluate();
    }

    private void OnLiveRefreshCompleted(MonitorRefreshCompletion completion)
    {
        // The scheduler's store is updated before the gate reports the completion, so anything
        // woken by the gate sees the new result.
        _schedulerRefreshStore?.Update(completion.Result);
        _refreshGate.ReportCompletion(completion);
    }

    private void ShowAutomationIndicator(string key, ReleaseVisibilityOption? indicator)
    {
        // Callers may be on any thread; the helper runs ApplyAutomationIndicator on the
        // dispatcher, which owns the view models and the indicator cache.
        DispatcherHelper.ApplyOnDispatcher(Dispatcher, key, indicator, ApplyAutomationIndicator);
    }

    private void ApplyAutomationIndicator(string key, ReleaseVisibilityOption? indicator)
    {
        if (_mainViewModel == null)
            return;

        _mainViewModel.ShowMonitorIndicator(key, indicator);
        // A null indicator clears the cached entry instead of storing null, so OpenSettings
        // replays only active indicators.
        if (indicator is null)
            _automationIndicatorStates.Remove(key);
        else
            _automationIndicatorStates[key] = indicator;

        if (_settingsWindow?.DataContext is SettingsViewModel settingsViewModel)
            settingsViewModel.Automations.SetIndicator(key, indicator);
    }

    private void StartOverviewCacheWrite()
    {
        // While the field holds a task, later calls do nothing, so repeated special targets cannot
        // start overlapping writes.
        if (_overviewCacheWriteTask != null)
            return;

        _overviewCacheWriteTask = WriteOverviewCacheAsync();
    }

    internal static bool AllFlagsClear(bool first, bool second, bool third, bool fourth)
    {
        return !first && !second && !third && !fourth;
    }

    internal static IStartupService ResolveStartupService(StorageLayout layout, IStartupService startupService)
    {
        // When the layout has any flag set, the real startup service is replaced by a
        // StartupToggle seeded with its current IsEnabled value.
        if (!layout.HasAnyFlag())
            return startupService;

        IStartupService toggle = new StartupToggle(startupService.IsEnabled);
        return toggle;
    }

    internal static DistributionChannel ResolveDistributionChannel(StorageLayout layout, Func<DistributionChannel> channelFactory)
    {
        // With any layout flag set, the factory is never invoked and the channel is Unknown.
        if (!layout.HasAnyFlag())
            return channelFactory();

        return DistributionChannel.Unknown;
    }

    private void TrimMemoryIfIdle()
    {
        // Trimming is skipped while either window is visible.
        if ((_flyoutWindow?.IsVisible ?? false) || (_settingsWindow?.IsVisible ?? false))
            return;

        ProcessMemoryTrimmer.TrimCurrentProcess();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // BeginInvoke queues the work without blocking the thread that raised the system event.
        // OnUserPreferenceChanged, by contrast, blocks on Invoke.
        Dispatcher.BeginInvoke(new Action(HandleDisplaySettingsChanged));
    }

    internal static bool TryUpdateValue(ref string current, string candidate)
    {
        // A blank candidate, or one equal to the current value apart from case, leaves current
        // unchanged and returns false. For example, current "Dell" with candidate "DELL" returns
        // false.
        if (string.IsNullOrWhiteSpace(candidate) || string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase))
            return false;

        current = candidate;
        return true;
    }

    private Task RefreshWithTimeoutAsync()
    {
        // The refresh, the generation wait and the finish step run with a five-second limit and
        // the shutdown token; OnExit cancels that token.
        return RunWithTimeoutAsync(TimeSpan.FromSeconds(5), RefreshOnDispatcherAsync,
            _refreshGate.WaitForGenerationAsync, FinishMonitorRefreshAsync, _shutdownTokenSource.Token);
    }

    private Task<MonitorRefreshCompletion> RefreshOnDispatcherAsync()
    {
        // InvokeAsync yields a Task of Task; Unwrap flattens it so callers await the refresh
        // itself, not just its dispatch.
        return Dispatcher.InvokeAsync<Task<MonitorRefreshCompletion>>(RefreshMonitorsOnUiAsync).Task.Unwrap();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The layer coordinator is abandoned only when no shutdown sequence has already run.
        if (!_shuttingDown)
            _applicationLayerCoordinator?.AbandonAsync();

        _deviceNameWatcher?.Dispose();
        // SystemEvents events are static, so the handlers are removed here; otherwise the static
        // events would keep referencing this instance.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _displayChangeDebouncer?.Dispose();
        // The token is cancelled before it is disposed, so pending timeouts see cancellation.
        _shutdownTokenSource.Cancel();
        _shutdownTokenSource.Dispose();

        if (_mainViewModel != null)
        {
            _mainViewModel.MonitorsRefreshed -= OnMonitorsRefreshed;
            _mainViewModel.LiveRefreshCompleted -= OnLiveRefreshCompleted;
        }

        // Only one of these two is disposed: the scheduler if it exists, otherwise the controller.
        if (_preventSleepScheduler != null)
            _preventSleepScheduler.Dispose();
        else
            _sleepPreventionController?.Dispose();

        _presetCommandHandler?.Dispose();
        _sessionSwitchHandler?.Dispose();
        _resumeCoordinator?.Dispose();
        _applicationLayerCoordinator?.Dispose();
        _brightnessScheduler?.Dispose();
        _monitorWindowHost?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        Dispatcher.Invoke(new Action(ApplySystemPreferences));
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _localLog.Error(StringTable.DispatcherLogCategory(), StringTable.UnhandledExceptionMessage(), e.Exception);
        // Marking the exception handled lets the dispatcher keep running after it is logged.
        e.Handled = true;
    }

    internal static ApplicationIdentity CreateApplicationIdentity(string value)
    {
        return new ApplicationIdentity(StringTable.ApplicationIdentityKind(), value);
    }

    private void OnSettingsWindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any visibility change of the settings window, opening or closing, tries a trim;
        // TrimMemoryIfIdle skips it while a window is visible.
        TrimMemoryIfIdle();
    }

    private Task<UpdateInfo> CheckForUpdatesManuallyAsync()
    {
        return CheckForUpdatesAsync(true);
    }

    private void IdentifyDisplays()
    {
        _notificationAreaController?.ShowIdentify(_mainViewModel!.Monitors);
    }

    private BrightnessScheduler RecreateBrightnessScheduler()
    {
        // Rebuilding runs under _gate, which supplies the wasRunning flag to
        // CreateBrightnessScheduler.
        return _gate.ExecuteLocked<BrightnessScheduler>(new Func<bool, BrightnessScheduler>(CreateBrightnessScheduler));
    }

    private BrightnessScheduler CreateBrightnessScheduler(bool wasRunning)
    {
        // The old scheduler is disposed before the new one is stored and returned, so only one
        // instance is held at a time.
        _brightnessScheduler?.Dispose();
        return _brightnessScheduler = new BrightnessScheduler(_settings, _monitorService, GetMonitorItems,
            ReapplyMonitorStatesAsync, _localLog, _stateLayerCoordinator, _monitorSnapshotSource!.GetSnapshots,
            ShowAutomationIndicator, null, null, null, null, wasRunning, null);
    }

    private IReadOnlyList<MonitorItem> GetMonitorItems()
    {
        // The scheduler may call this off the UI thread. Dispatcher.Invoke blocks until the
        // snapshot is taken on the dispatcher.
        return Dispatcher.Invoke<IReadOnlyList<MonitorItem>>(SnapshotMonitorItems);
    }

    private IReadOnlyList<MonitorItem> SnapshotMonitorItems()
    {
        // ToArray takes a fixed copy, so later changes to the observable Monitors collection do
        // not affect the returned list.
        return _mainViewModel!.Monitors.Select<MonitorItemViewModel, MonitorItem>(ToMonitorItem).ToArray();
    }
}
