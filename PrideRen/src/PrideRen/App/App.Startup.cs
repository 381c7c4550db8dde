/*
 * Starts the application on launch and wires its services together. A later launch forwards its
 * command to the running instance and exits. The first instance loads settings and applies
 * command-line overrides for theme and language, then starts sleep prevention and checks that the
 * launch switches fit together. It then builds the monitor service chain, using either one
 * simulated service or the real Windows services. That chain is wrapped in profile, read-only,
 * recording and chill layers, then handed to the main view model, state layers, windows, hotkeys
 * and tray. With no isolation argument it returns after normal startup; otherwise it runs scripted
 * steps and either shuts down or calls RunStartupAsync.
 */
using Adapters;
using App.Desktop;
using PowerEvents;
using App.Settings;
using App.SingleInstance;
using Monitoring;
using PrideRen.App.SystemServices;
using Microsoft.Win32;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;
using PrideRen.Core;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows.Gpu;
using PrideRen.Windows.Monitors;
using PrideRen.Windows.SystemServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Localizer = App.Desktop.Localizer;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App;

public partial class App : Application
{
    /// <summary>
    /// Takes the raw arguments and the storage layout. It ends in one of three ways: it returns
    /// after normal startup, it calls Shutdown (a secondary instance or a brightness run), or it
    /// hands off to RunStartupAsync. The InvalidOperationException thrown for a bad switch or
    /// switch combination is not caught here and reaches the caller.
    /// </summary>
    private async Task HandleLaunchArgsAsync(string[] arguments, StorageLayout context)
    {
        // Kept in a field because its LineReceived event is subscribed near the end of setup.
        // Building it decides IsFirstInstance.
        singleInstanceGuard = new SingleInstanceGuard(context.IsIsolatedRequested);
        if (!singleInstanceGuard.IsFirstInstance)
        {
            // A later instance sends the command resolved from its own arguments over the first
            // instance's pipe, with 1500 passed as the last argument. The result of TrySendAsync
            // is not checked, so this process shuts down whatever the send returns, before any
            // settings are loaded.
            await SingleInstanceGuard.TrySendAsync(ResolveCommand(arguments), singleInstanceGuard.PipeName, 1500);
            Shutdown();
            return;
        }

        // Only the first instance gets here, so only it subscribes to preference changes.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        localLog.Information(UiStrings.qP(), UiStrings.aPU() + string.Join(' ', arguments));

        // These locals carry layout flags under other names. isFirstRun holds the simulation
        // request, hasSettings the safe-mode request and isSaved the read-only request. Every
        // later check uses them with those meanings.
        bool isFirstRun = context.IsSimulationRequested;
        bool hasSettings = context.IsSafeModeRequested;
        bool isSaved = context.IsReadOnlyRequested;

        // The closure's jobs, as local functions.
        void LogSettingsWriteFailure(Exception exception) => localLog.Error(UiStrings.aOi(), UiStrings.aPu(), exception);
        // Logs under the same category as the launch entry above, using the exception's message as
        // the text.
        void LogFailure(Exception exception) => localLog.Error(UiStrings.qP(), exception.Message, exception);
        void LogInformation(string message) => localLog.Information(UiStrings.qP(), message);
        // Reads the settingsStore and appSettings fields with null-forgiving operators. It only
        // works once both are assigned below, the store first and then appSettings from the load
        // or from its fallback.
        Task SaveSettingsAsync() => this.settingsStore!.SaveAsync(appSettings!);
        // Posted with BeginInvoke so ReloadSettings runs on the UI thread. The ?. covers a posted
        // call that runs while mainViewModel is still null, since the scheduler is started before
        // the view model is built.
        void RefreshAfterSleepPreventionChanged() => Dispatcher.BeginInvoke(() => mainViewModel?.ReloadSettings());
        // Attached only outside simulation.
        void OnFlyoutVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => TrimMemoryIfIdle();
        // Does nothing while ShowOsd is off. When the notice has no Detail, the localized name of
        // its Status is shown instead.
        void ShowPresetOsd(PresetOsdNotice notice)
        {
            if (appSettings!.ShowOsd)
                osdOverlay?.ShowPresetOsd(notice.PresetName, notice.Detail ?? Localizer.Get(notice.Status.ToString()), notice.Status, notice.ColorHex);
        }
        // While chill is active the detail is the formatted threshold with the notice's
        // percentage; otherwise it is the localized status name. No colour is passed.
        void ShowChillOsd(ChillOsdNotice notice)
        {
            if (appSettings!.ShowOsd)
                osdOverlay?.ShowPresetOsd(Localizer.Get(UiStrings.ChillOsdTitle()),
                    notice.IsActive ? Localizer.Format(UiStrings.ChillOsdThreshold(), notice.Percentage) : Localizer.Get(notice.Status.ToString()), notice.Status, null);
        }
        // The localization key is the type name itself. A missing focused display name is shown as
        // an empty string.
        void ShowFocusOsd(FocusOsdNotice notice)
        {
            if (appSettings!.ShowOsd)
                osdOverlay?.ShowPresetOsd(Localizer.Get(nameof(FocusOsdNotice)), notice.FocusedDisplayName ?? string.Empty, notice.Status, null);
        }
        (string Title, Func<Task> GetDiagnostics)? GetActiveLayerAction() =>
            applicationLayerCoordinator is { } sync && applicationLayerController?.ActiveLayerId is { } layerId
                ? (layerId.ToString(), sync.SuspendAndAbandonAsync)
                : null;
        // Passed with GetActiveLayerAction to ConfigureActiveLayerHooks. GetActiveLayerAction
        // returns null unless both the layer coordinator and an active layer id exist.
        // ClearActiveLayer turns PreventSystemSleep off and runs the scheduler again without
        // awaiting it.
        void ClearActiveLayer()
        {
            appSettings!.PreventSystemSleep = false;
            _ = sleepPreventionScheduler?.RunExclusive();
        }
        // Completes at once when there is no view model.
        Task RunQuickActionAsync() => mainViewModel?.ToggleFocusAsync(null) ?? Task.CompletedTask;
        Task RunSecondaryQuickActionAsync()
        {
            // The configured KvmHotkeyMonitorId is used when set; otherwise the id of the monitor
            // under the cursor is used. Ids are matched case-insensitively.
            var monitor = mainViewModel?.Monitors.FirstOrDefault(m => string.Equals(m.Id, appSettings!.KvmHotkeyMonitorId ?? GetCursorMonitorId(), StringComparison.OrdinalIgnoreCase));
            // With no target input code configured, the monitor's first KVM target input is taken.
            // Otherwise the first input whose Code equals the configured code is taken.
            var input = monitor?.KvmTargetInputs.FirstOrDefault(i => appSettings!.KvmHotkeyTargetInputCode is not { } code || i.Code == code);
            // Nothing is sent unless both a monitor and an input were found.
            return monitor is not null && input is not null ? mainViewModel!.SendToOtherPcAsync(monitor, input) : Task.CompletedTask;
        }
        // Flips the flag on the same appSettings object the scheduler was built with, then reruns
        // the scheduler without awaiting it.
        void TogglePreventSleep()
        {
            appSettings!.PreventSystemSleep = !appSettings.PreventSystemSleep;
            _ = sleepPreventionScheduler?.RunExclusive();
        }
        Task ResetSettingsAsync() => ResetSettingsFromTrayAsync();
        // Lines from the single-instance pipe are marshalled onto the dispatcher before
        // DispatchCommand runs.
        void HandleRemoteCommand(string command) => Dispatcher.BeginInvoke(() => DispatchCommand(command));
        // The debouncer below calls this. The refresh runs on the UI thread, and Unwrap turns the
        // nested task from InvokeAsync into the refresh's own task. The wait uses
        // refreshReporter's generation and the shutdown token, so shutdown can cancel it.
        Task RefreshOnDisplayChangeAsync() => RetryMonitorRefreshAsync(TimeSpan.FromMilliseconds(1), shutdownCts.Token,
            () => Dispatcher.InvokeAsync(RefreshMonitorsOnUiAsync).Task.Unwrap(), refreshReporter.WaitForGenerationAsync, () => Task.CompletedTask);
        void OnPrimaryDisplayChanged(string deviceName)
        {
            // The new device name is logged, and the refresh is left to the debouncer rather than
            // run here.
            LogInformation(deviceName);
            displayChangeDebouncer?.RequestRefresh();
        }
        // Only a session lock suspends layout sync and only an unlock resumes it. Every other
        // reason completes at once.
        Task BeforeSessionSwitchAsync(SessionSwitchReason reason) =>
            reason == SessionSwitchReason.SessionLock ? RunLayoutSyncAfterSessionSwitchAsync(sync => sync.SuspendAsync(), reason) : Task.CompletedTask;
        Task AfterSessionSwitchAsync(SessionSwitchReason reason) =>
            reason == SessionSwitchReason.SessionUnlock ? RunLayoutSyncAfterSessionSwitchAsync(sync => sync.ResumeAsync(), reason) : Task.CompletedTask;

        // The local settingsStore is the inner JSON store, while the field of the same name holds
        // the sequenced wrapper. Loading and saving go through the wrapper, but
        // LastLoadDiagnostics is read from the local.
        JsonSettingsStore settingsStore = new JsonSettingsStore(context.GetSettingsFilePath);
        sequencedSettingsStore = new SequencedSettingsStore(settingsStore, LogSettingsWriteFailure);
        this.settingsStore = sequencedSettingsStore;

        RegistryStartupService registryStartupService = new RegistryStartupService();
        // Legacy registration is migrated before ResolveStartupService runs, and only when the
        // layout asks for it.
        if (context.ShouldMigrateLegacyStartup)
        {
            registryStartupService.MigrateLegacyRegistration();
        }
        startupService = ResolveStartupService(context, registryStartupService);

        try
        {
            // Any load failure is logged and replaced by a default AppSettings, so startup
            // continues with defaults instead of failing.
            appSettings = await this.settingsStore.LoadAsync(default);
            foreach (string diagnostic in settingsStore.LastLoadDiagnostics)
            {
                localLog.Information(UiStrings.aOi(), diagnostic);
            }
        }
        catch (Exception ex)
        {
            localLog.Error(UiStrings.aOi(), UiStrings.aPu(), ex);
            appSettings = new AppSettings();
        }

        // The saved value is replaced by what the startup service reports, so the actual
        // registration wins.
        appSettings.StartWithWindows = startupService.IsEnabled;
        // The theme switches change only the in-memory settings. When both are given, dark wins
        // because it is checked second.
        if (arguments.Contains(UiStrings.aPV(), StringComparer.OrdinalIgnoreCase))
        {
            appSettings.Theme = AppTheme.Light;
        }
        if (arguments.Contains(UiStrings.aPv(), StringComparer.OrdinalIgnoreCase))
        {
            appSettings.Theme = AppTheme.Dark;
        }

        // The first argument with the language prefix wins, and its remainder is lowercased before
        // it is compared. For example, prefix plus "XYZ" becomes "xyz", matches no branch, and
        // throws with "xyz" appended to the message, which aborts startup.
        string? languageArgument = arguments.FirstOrDefault(argument => argument.StartsWith(UiStrings.aOE(), StringComparison.OrdinalIgnoreCase));
        if (languageArgument != null)
        {
            string languageCode = languageArgument.Substring(UiStrings.aOE().Length).ToLowerInvariant();
            AppLanguage language;
            if (languageCode == UiStrings.aPW())
            {
                language = AppLanguage.System;
            }
            else if (languageCode == UiStrings.cd() || languageCode == UiStrings.aPX())
            {
                language = AppLanguage.French;
            }
            else if (languageCode == UiStrings.aPw() || languageCode == UiStrings.aPx() || languageCode == UiStrings.aPY())
            {
                language = AppLanguage.English;
            }
            else if (languageCode == UiStrings.cE() || languageCode == UiStrings.aPy())
            {
                language = AppLanguage.German;
            }
            else if (languageCode == UiStrings.ce() || languageCode == UiStrings.aPZ())
            {
                language = AppLanguage.Spanish;
            }
            else if (languageCode == UiStrings.cF() || languageCode == UiStrings.aPz())
            {
                language = AppLanguage.Italian;
            }
            else
            {
                throw new InvalidOperationException(UiStrings.apA() + languageCode);
            }
            appSettings.Language = language;
        }

        // Language and theme are applied before any window in this method is created.
        global::App.Desktop.Localizer.SetLanguage(appSettings.Language);
        ThemeManager.ApplyTheme(appSettings.Theme);

        IPreventSleepService preventSleepService;
        // The Windows sleep service is used only when neither simulation nor read-only mode is
        // requested.
        if (!(isFirstRun || isSaved))
        {
            preventSleepService = new WindowsPreventSleepService(global::App.Desktop.Localizer.GetString(UiStrings.cX()));
        }
        else
        {
            preventSleepService = new PreventSleepService();
        }
        sleepBlocker = new SleepBlocker(preventSleepService, localLog);
        sleepPreventionScheduler = new SleepPreventionScheduler(sleepBlocker, appSettings, SaveSettingsAsync, RefreshAfterSleepPreventionChanged, null, localLog);
        // Awaited once so the saved sleep-prevention state is applied before setup continues.
        await sleepPreventionScheduler.RunExclusive();

        // This switch needs simulation. It turns on all seven Show*Control flags in memory.
        if (arguments.Contains(UiStrings.apa(), StringComparer.OrdinalIgnoreCase))
        {
            if (!isFirstRun)
            {
                throw new InvalidOperationException(UiStrings.apB());
            }
            appSettings.ShowDisplayScaleControl = true;
            appSettings.ShowRefreshRateControl = true;
            appSettings.ShowResolutionControl = true;
            appSettings.ShowPowerControl = true;
            appSettings.ShowSaturationControl = true;
            appSettings.ShowHdrControl = true;
            appSettings.ShowWindowsTopologyControl = true;
        }

        // hasChanged needs simulation and at least one argument with the source prefix; either gap
        // throws. The flag is passed on to RunStartupAsync.
        bool hasChanged = arguments.Contains(UiStrings.apb(), StringComparer.OrdinalIgnoreCase);
        if (hasChanged && !isFirstRun)
        {
            throw new InvalidOperationException(UiStrings.apC());
        }
        if (hasChanged && !arguments.Any(argument => argument.StartsWith(UiStrings.SourceArgumentPrefix(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(UiStrings.apc());
        }

        // isRefreshing is set by any argument with the isolation prefix, and it selects the
        // scripted path below. Legacy license files are removed only for a non-isolated layout
        // that is not read-only and has no isolation argument.
        bool isRefreshing = arguments.Any(argument => argument.StartsWith(UiStrings.IsolationArgumentPrefix(), StringComparison.OrdinalIgnoreCase));
        if (!context.IsIsolatedRequested && !isSaved && !isRefreshing)
        {
            ProductInfo.RemoveLegacyLicenseFiles(ProductInfo.DataDirectory, LogFailure);
        }

        bool isDiscovered = arguments.Contains(UiStrings.aOg(), StringComparer.OrdinalIgnoreCase);
        bool isCached = arguments.Contains(UiStrings.aOG(), StringComparer.OrdinalIgnoreCase);
        bool isValid = arguments.Contains(UiStrings.aOh(), StringComparer.OrdinalIgnoreCase);
        // Of the three switches read above, only isValid is checked here against simulation.
        if (isValid && !isFirstRun)
        {
            throw new InvalidOperationException(UiStrings.apD());
        }

        string? scenarioArgument = arguments.FirstOrDefault(argument => argument.StartsWith(UiStrings.aOH(), StringComparison.OrdinalIgnoreCase));
        // The value after the prefix is trimmed and kept in cachePath. It must name one of four
        // known scenarios, compared in lowercase, and it needs simulation. cachePath goes on to
        // SimulatedMonitorService and RunStartupAsync.
        string? cachePath = scenarioArgument != null ? scenarioArgument.Substring(UiStrings.aOH().Length).Trim() : null;
        if (cachePath != null)
        {
            if (!isFirstRun)
            {
                throw new InvalidOperationException(UiStrings.apd());
            }
            string scenario = cachePath.ToLowerInvariant();
            bool isKnownScenario = scenario == UiStrings.apE() || scenario == UiStrings.ape() || scenario == UiStrings.apF() || scenario == UiStrings.aox();
            if (!isKnownScenario)
            {
                throw new InvalidOperationException(UiStrings.apf() + cachePath);
            }
        }

        // Stays null in simulation, so priming the cache later is skipped there.
        WindowsMonitorDiscoveryService? discoveryService = null;
        IMonitorDiscoveryService monitorDiscovery;
        IPrimaryDisplayService primaryDisplayService;
        IDisplayScaleService displayScaleService;
        IDisplayRefreshRateService refreshRateService;
        IDisplayResolutionService resolutionService;
        IHdrService hdrService;
        IGpuColorProvider gpuColorProvider;
        ISoftwareGammaProvider softwareGammaProvider;
        IWindowsDisplayTopologyService topologyService;
        if (isFirstRun)
        {
            string? monitorCountArgument = arguments.FirstOrDefault(argument => argument.StartsWith(UiStrings.aOI(), StringComparison.OrdinalIgnoreCase));
            // A missing or non-numeric count argument gives 3. A scenario requires exactly 3: a
            // count of 2 with a scenario throws, while an explicit 3 passes.
            int monitorCount = monitorCountArgument != null && int.TryParse(monitorCountArgument.Substring(UiStrings.aOI().Length), out int parsedCount) ? parsedCount : 3;
            if (cachePath != null && monitorCount != 3)
            {
                throw new InvalidOperationException(UiStrings.apG());
            }
            bool simulateFailures = arguments.Contains(UiStrings.apg(), StringComparer.OrdinalIgnoreCase);
            // Either isDiscovered or isCached adds a 450 ms simulated delay.
            TimeSpan? simulatedDelay = isDiscovered || isCached ? TimeSpan.FromMilliseconds(450) : null;
            SimulatedMonitorService simulatedService = new SimulatedMonitorService(
                simulateFailures,
                simulatedDelay,
                arguments.Contains(UiStrings.apH(), StringComparer.OrdinalIgnoreCase),
                arguments.Contains(UiStrings.aph(), StringComparer.OrdinalIgnoreCase),
                monitorCount,
                arguments.Contains(UiStrings.apI(), StringComparer.OrdinalIgnoreCase),
                cachePath);
            // One simulated object fills all ten service roles, including the
            // monitorControlService field.
            monitorDiscovery = simulatedService;
            monitorControlService = simulatedService;
            primaryDisplayService = simulatedService;
            displayScaleService = simulatedService;
            refreshRateService = simulatedService;
            resolutionService = simulatedService;
            hdrService = simulatedService;
            gpuColorProvider = simulatedService;
            softwareGammaProvider = simulatedService;
            topologyService = simulatedService;
            localLog.Information(UiStrings.qP(), UiStrings.api());
        }
        else
        {
            // Discovery and control share one DDC coordinator and one brightness service. The
            // command timeout is read through a lambda, so it is fetched from appSettings on each
            // call rather than once here.
            DdcOperationCoordinator ddcCoordinator = new DdcOperationCoordinator(localLog);
            WindowsMonitorBrightnessService brightnessService = new WindowsMonitorBrightnessService(localLog, null);
            discoveryService = new WindowsMonitorDiscoveryService(localLog, ddcCoordinator, appSettings, brightnessService);
            monitorDiscovery = discoveryService;
            monitorControlService = new MonitorControlService(discoveryService, ddcCoordinator, localLog, () => appSettings.CommandTimeoutMilliseconds, brightnessService);
            primaryDisplayService = new PrimaryDisplayService();
            displayScaleService = new DisplayScaleService();
            refreshRateService = new DisplayRefreshRateService();
            resolutionService = new DisplayResolutionService();
            hdrService = new HdrService();
            gpuColorProvider = new CompositeGpuColorProvider([new NvidiaVibranceProvider(), new AmdSaturationProvider()]);
            // In read-only mode gamma state goes through a read-only store wrapper.
            ISoftwareGammaStateStore gammaStateStore = new JsonSoftwareGammaStateStore(context.SoftwareGammaStatePath);
            if (isSaved)
            {
                gammaStateStore = new ReadOnlySoftwareGammaStateStore(gammaStateStore);
            }
            softwareGammaProvider = new NvidiaSoftwareGammaProvider(gammaStateStore, LogInformation);
            topologyService = new WindowsDisplayTopologyService();
        }

        // Applied in both modes, so the profile-aware wrapper always sits directly over the base
        // discovery and control services.
        ProfileAwareMonitorService profileAwareService = new ProfileAwareMonitorService(monitorDiscovery, monitorControlService, appSettings);
        monitorDiscovery = profileAwareService;
        monitorControlService = profileAwareService;
        // In read-only mode, primary display, scale, refresh rate and resolution are replaced by
        // stubs that do not wrap the real services. Control gets a fallback wrapper, and the
        // remaining services get forwarding or passthrough wrappers.
        if (isSaved)
        {
            monitorControlService = new FallbackMonitorControlService(monitorControlService);
            primaryDisplayService = new StubPrimaryDisplayService();
            displayScaleService = new StubDisplayScaleService();
            refreshRateService = new StubDisplayRefreshRateService();
            resolutionService = new StubDisplayResolutionService();
            hdrService = new ForwardingHdrService(hdrService);
            gpuColorProvider = new ForwardingGpuColorProvider(gpuColorProvider);
            softwareGammaProvider = new PassthroughSoftwareGammaProvider(softwareGammaProvider);
            topologyService = new ForwardingTopologyService(topologyService);
            localLog.Information(UiStrings.qP(), UiStrings.apJ());
        }

        // Every service except discovery and topology is wrapped again to write to the journal.
        // Control then ends up as chill over recording over the earlier layers, and the chill
        // layer is also kept in its own field.
        monitorControlService = new RecordingMonitorControlService(monitorControlService, writeJournal);
        primaryDisplayService = new RecordingPrimaryDisplayService(primaryDisplayService, writeJournal);
        displayScaleService = new RecordingDisplayScaleService(displayScaleService, writeJournal);
        refreshRateService = new RecordingDisplayRefreshRateService(refreshRateService, writeJournal);
        resolutionService = new RecordingDisplayResolutionService(resolutionService, writeJournal);
        hdrService = new RecordingHdrService(hdrService, writeJournal);
        gpuColorProvider = new RecordingGpuColorProvider(gpuColorProvider, writeJournal);
        softwareGammaProvider = new RecordingSoftwareGammaProvider(softwareGammaProvider, writeJournal);
        chillBrightnessControl = new ChillBrightnessControlService(monitorControlService);
        monitorControlService = chillBrightnessControl;
        monitorSnapshotCache = new JsonMonitorSnapshotCache(context.GetCacheFilePath);

        // Channel detection is handed in as a delegate. Window placement gets the isolation,
        // read-only and isolation-argument flags.
        DistributionChannel channel = ResolveDistributionChannel(context, DistributionChannelService.Detect);
        WindowPlacementService windowPlacementService = CreateWindowPlacementService(context.IsIsolatedRequested, isSaved, isRefreshing, LogInformation, null, null);

        // In simulation neither snapshots nor settings are saved through the view model. An
        // isolated layout gets no initialization callback.
        Func<IReadOnlyList<MonitorSnapshot>, Task>? saveSnapshots = isFirstRun ? null : SaveSnapshotsAsync;
        Func<Task>? clearSnapshots = isFirstRun ? null : SaveSettingsAsync;
        Action? startInitialization = context.IsIsolatedRequested ? null : StartInitializationOnce;
        mainViewModel = new MainViewModel(
            monitorDiscovery,
            monitorControlService,
            primaryDisplayService,
            displayScaleService,
            gpuColorProvider,
            appSettings,
            localLog,
            isFirstRun,
            OpenSettings,
            saveSnapshots,
            clearSnapshots,
            refreshRateService,
            hdrService,
            resolutionService,
            channel,
            null,
            startInitialization,
            writeJournal,
            null,
            topologyService,
            null,
            null,
            windowPlacementService,
            chillBrightnessControl,
            softwareGammaProvider);
        // The view model receives the existing snapshotStore field and is hooked to the two
        // refresh events before anything refreshes.
        mainViewModel.SetSnapshotStore(snapshotStore);
        mainViewModel.MonitorsRefreshed += OnSettingsVisibleChanged;
        mainViewModel.LiveRefreshCompleted += CompleteMonitorRefresh;

        applicationProcessProvider = new WindowsApplicationProcessProvider();
        monitorSnapshotProvider = new MonitorSnapshotProvider(mainViewModel, Dispatcher);
        // State layers read and write through the outermost chill control service, the recording
        // HDR and GPU wrappers, and an adapter over the view model.
        StateLayerIo stateLayerIo = new StateLayerIo(monitorControlService, hdrService, gpuColorProvider, new StateLayerWriteAdapter(mainViewModel));
        stateLayerCoordinator = new StateLayerCoordinator(stateLayerIo, writeJournal, null);
        mainViewModel.SetStateLayerCoordinator(stateLayerCoordinator);

        // Per-application layer automation is created only when AllFlagsClear accepts all four
        // flags. Otherwise applicationLayerController and applicationLayerCoordinator are not assigned here.
        if (AllFlagsClear(isFirstRun, isSaved, isRefreshing, hasSettings))
        {
            ApplicationLayerConfigurationProvider configProvider = new ApplicationLayerConfigurationProvider(appSettings, Dispatcher);
            ApplicationLayerController controller = new ApplicationLayerController(stateLayerCoordinator, monitorSnapshotProvider);
            applicationLayerController = controller;
            // The same controller instance is kept in the field and shared by the runtime and the
            // coordinator. Foreground events are delivered through the UI dispatcher.
            ApplicationLayerRuntime runtime = new ApplicationLayerRuntime(configProvider, applicationProcessProvider, controller);
            applicationLayerCoordinator = new ApplicationLayerCoordinator(mainViewModel, configProvider, controller, runtime, new WindowsForegroundEventSource(new UiThreadDispatcher(Dispatcher)), Dispatcher, localLog);
        }

        // Cached snapshots are shown with their timestamp before any live refresh, and the real
        // discovery service is primed with them. This is skipped in simulation and whenever an
        // isolation argument is present.
        if (!isFirstRun && !isRefreshing)
        {
            MonitorSnapshotCacheEntry? cacheEntry = await monitorSnapshotCache.LoadAsync(default);
            if (cacheEntry is not null)
            {
                discoveryService?.PrimeCache(cacheEntry.Snapshots);
                mainViewModel.LoadCachedSnapshots(cacheEntry.Snapshots, cacheEntry.UpdatedAt);
            }
        }

        // The flyout binds to the view model; its visibility handler is attached only outside
        // simulation.
        flyoutWindow = new FlyoutWindow { DataContext = mainViewModel };
        if (!isFirstRun)
        {
            flyoutWindow.IsVisibleChanged += OnFlyoutVisibleChanged;
        }

        // The presenter is created before the three OSD events are subscribed. The handlers still
        // use osdOverlay?.
        osdOverlay = new OsdPresenter();
        mainViewModel.PresetOsdRequested += ShowPresetOsd;
        mainViewModel.ChillOsdRequested += ShowChillOsd;
        mainViewModel.FocusOsdRequested += ShowFocusOsd;
        mainViewModel.ConfigureActiveLayerHooks(() => OpenSettingsSection(SettingsSection.Automations), ShowDiagnosticLog, GetActiveLayerAction, ClearActiveLayer, GetCursorMonitorId);

        identifyOverlay = new NotificationAreaController();
        hotkeyManager = new HotkeyManager(flyoutWindow, appSettings, AdjustBrightnessAsync, ToggleFlyout, ApplyPresetByGuidAsync, RunQuickActionAsync, RunSecondaryQuickActionAsync);
        // The field named trayIcon receives a HotKeyManager built from the tray callbacks. Its
        // network predicate is true only outside simulation and when the layout allows network
        // features.
        trayIcon = new HotKeyManager(
            flyoutWindow,
            PrepareFlyoutNearTray,
            OpenSettings,
            PromptForExportPathAsync,
            StartInitializationOnce,
            ApplyPresetOnUiAsync,
            AdjustBrightnessAsync,
            startupService,
            appSettings,
            this.settingsStore,
            localLog,
            selectedSettingsTarget,
            () => !isFirstRun && context.AllowsNetworkFeatures,
            CheckForUpdatesManuallyAsync,
            () => appSettings.PreventSystemSleep,
            TogglePreventSleep,
            () => mainViewModel.IsChillActive,
            ResetSettingsAsync);
        GetFlyoutHandle(flyoutWindow);
        // Subscribed last, so a forwarded command is only dispatched once the objects created
        // above are in place.
        singleInstanceGuard.LineReceived += HandleRemoteCommand;

        // This is the normal path when no isolation argument is given. It always returns before
        // the scripted steps below.
        if (!isRefreshing)
        {
            bool startHidden = arguments.Contains(UiStrings.m(), StringComparer.OrdinalIgnoreCase);
            bool startMinimized = isFirstRun && arguments.Contains(UiStrings.apj(), StringComparer.OrdinalIgnoreCase);
            // One switch opens settings instead. Otherwise the window is shown unless startHidden
            // is set and either the saved StartMinimized or the simulated minimize switch applies.
            // For example, startHidden with StartMinimized false and no minimize switch still
            // shows the window.
            if (arguments.Contains(UiStrings.l(), StringComparer.OrdinalIgnoreCase))
            {
                OpenSettings();
            }
            else if (!startHidden || !(appSettings.StartMinimized || startMinimized))
            {
                ShowLaunchedWindow();
            }

            // These watchers and automations run only outside simulation. Display changes feed a
            // 3-second debouncer, and the periodic refresh runs until the shutdown token is
            // cancelled. Update checks and channel reporting also need network features to be
            // allowed and the matching setting to be on.
            if (!isFirstRun)
            {
                primaryDisplayDeviceName = System.Windows.Forms.Screen.PrimaryScreen?.DeviceName;
                displayChangeDebouncer = new DisplayChangeDebouncer(TimeSpan.FromSeconds(3), RefreshOnDisplayChangeAsync, LogInformation, LogFailure, null, null);
                primaryDisplayWatcher = new DeviceNameWatcher(() => System.Windows.Forms.Screen.PrimaryScreen?.DeviceName, OnPrimaryDisplayChanged, null, null, LogFailure);
                SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
                powerAutomation = new PresetCommandHandler(appSettings, new PresetCommandRouter(), ApplyPresetOnUiAsync, localLog);
                sessionSwitchHandler = new SessionSwitchHandler(appSettings, new SessionSwitchListener(), ApplyPresetOnUiAsync, localLog, BeforeSessionSwitchAsync, AfterSessionSwitchAsync);
                resumeAutomation = new ChillModeScheduler(appSettings, new PowerModeListener(), RefreshAfterResumeAsync, ApplyPresetOnUiAsync, localLog, SuspendLayersForResumeAsync, ResumeLayersAfterResumeAsync);
                _ = PeriodicallyRefreshMonitorsAsync(shutdownCts.Token);
                if (context.AllowsNetworkFeatures && appSettings.CheckForUpdatesAutomatically)
                {
                    _ = CheckForUpdatesAsync(false);
                }
                if (context.AllowsNetworkFeatures && appSettings.SendAnonymousUsageStats)
                {
                    _ = HandleChannelChangeAsync(channel);
                }
            }

            // Not awaited; the method returns right after starting it.
            _ = ConfigureStartupAsync(context, isRefreshing);
            return;
        }

        // isCached needs simulation and an output argument whose value is stripped of quotes and
        // created as a directory. After one awaited refresh, a second refresh is started, the
        // flyout is shown with AutoHide off, and an image is saved 120 ms later. The second
        // refresh is awaited last.
        if (isCached)
        {
            if (!isFirstRun)
            {
                throw new InvalidOperationException(UiStrings.apK());
            }
            string screenshotArgument = arguments.FirstOrDefault(argument => argument.StartsWith(UiStrings.aOA(), StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException(UiStrings.apk());
            string snapshotKey = screenshotArgument.Substring(UiStrings.aOA().Length).Trim('"');
            Directory.CreateDirectory(snapshotKey);
            await mainViewModel.RefreshAsync(false, default);
            Task<MonitorRefreshResult> refreshTask = mainViewModel.RefreshAsync(false, default);
            flyoutWindow.AutoHide = false;
            flyoutWindow.ShowNearNotificationArea();
            await Task.Delay(120);
            ImageExporter.Save(flyoutWindow, Path.Combine(snapshotKey, UiStrings.apL()));
            await refreshTask;
        }
        else if (isDiscovered)
        {
            // Settings open while this refresh is still running, and the refresh is awaited
            // afterwards.
            Task<MonitorRefreshResult> refreshTask = mainViewModel.RefreshAsync(false, default);
            OpenSettings();
            await refreshTask;
        }
        else
        {
            await mainViewModel.RefreshAsync(false, default);
        }

        // With at least one monitor, a preset is appended with Order equal to the current preset
        // count, so it sorts last. NewTarget gives each assignment its own DisplaysTarget for the
        // first monitor. A second monitor, if present, gets a primary-display assignment. The
        // preset is added to both lists and not saved here.
        if (arguments.Contains(UiStrings.aoV(), StringComparer.OrdinalIgnoreCase))
        {
            if (!isFirstRun)
            {
                throw new InvalidOperationException(UiStrings.apl());
            }
            MonitorItemViewModel[] monitors = mainViewModel.Monitors.ToArray();
            if (monitors.Length != 0)
            {
                Preset preset = new Preset { Name = UiStrings.apM(), Order = appSettings.Presets.Count };
                DisplaysTarget NewTarget() => new DisplaysTarget { DisplayIds = new[] { monitors[0].Id } };
                preset.Assignments.Add(new InputAssignment { Target = NewTarget(), Input = 17 });
                preset.Assignments.Add(new BrightnessAssignment { Target = NewTarget(), Percentage = 55 });
                preset.Assignments.Add(new VcpContinuousAssignment { Target = NewTarget(), Code = 18, Percentage = 68 });
                preset.Assignments.Add(new VcpContinuousAssignment { Target = NewTarget(), Code = 98, Percentage = 30 });
                string? secondMonitorId = monitors.ElementAtOrDefault(1)?.Id;
                if (secondMonitorId != null)
                {
                    preset.Assignments.Add(new PrimaryDisplayAssignment { Target = new DisplaysTarget { DisplayIds = new[] { secondMonitorId } } });
                }
                appSettings.Presets.Add(preset);
                mainViewModel.Presets.Add(preset);
            }
        }

        // Set only by this switch, which is also passed to the simulated service. The object
        // records the monitor count before and after a forced refresh and goes to RunStartupAsync;
        // otherwise it stays null.
        object? lockObject = null;
        if (arguments.Contains(UiStrings.apH(), StringComparer.OrdinalIgnoreCase))
        {
            if (!isFirstRun)
            {
                throw new InvalidOperationException(UiStrings.apm());
            }
            int attempt = mainViewModel.Monitors.Count;
            await mainViewModel.RefreshAsync(true, default);
            lockObject = new
            {
                VisibleBeforeRefresh = attempt,
                VisibleAfterRefresh = mainViewModel.Monitors.Count
            };
        }

        // Both switches act only on the first monitor and do nothing when there are none.
        if (arguments.Contains(UiStrings.aOf(), StringComparer.OrdinalIgnoreCase))
        {
            MonitorItemViewModel? firstMonitor = mainViewModel.Monitors.FirstOrDefault();
            if (firstMonitor != null)
            {
                await mainViewModel.SetPrimaryDisplayAsync(firstMonitor);
            }
        }

        if (arguments.Contains(UiStrings.apN(), StringComparer.OrdinalIgnoreCase))
        {
            MonitorItemViewModel? firstMonitor = mainViewModel.Monitors.FirstOrDefault();
            if (firstMonitor != null)
            {
                SetAutomationIndicator(firstMonitor.Id, new AutomationIndicator(false, UiStrings.apn()));
            }
        }

        if (arguments.Contains(UiStrings.apO(), StringComparer.OrdinalIgnoreCase))
        {
            MonitorItemViewModel? selectedMonitor = mainViewModel.Monitors.FirstOrDefault();
            if (selectedMonitor != null)
            {
                // First throws when no profile has a matching StableId. The profile's enabled
                // features become every adjustable feature code, followed by a forced refresh.
                appSettings.Monitors.First(profile => string.Equals(profile.StableId, selectedMonitor.Id, StringComparison.OrdinalIgnoreCase)).EnabledFeatureCodes = selectedMonitor.Snapshot.Capabilities.AdjustableFeatures
                    .Select(feature => feature.Code)
                    .ToList();
                await mainViewModel.RefreshAsync(true, default);
            }
        }

        // Each argument has the form prefix, id, colon, target, and another switch must also be
        // present. Monitors whose WindowsDisplayNumber parses are sorted numerically. With three
        // or more, the middle one, at index Length/2, may not be targeted: numbers 1, 2, 3 and 4
        // give index 2, which is display 3.
        string[] brightnessArguments = arguments.Where(argument => argument.StartsWith(UiStrings.aOe(), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (brightnessArguments.Length != 0)
        {
            if (!arguments.Contains(UiStrings.apo(), StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(UiStrings.apP());
            }
            MonitorItemViewModel[] orderedMonitors = mainViewModel.Monitors
                .Where(monitor => int.TryParse(monitor.WindowsDisplayNumber, out _))
                .OrderBy(monitor => int.Parse(monitor.WindowsDisplayNumber))
                .ToArray();
            string? snapshotKey = orderedMonitors.Length >= 3 ? orderedMonitors[orderedMonitors.Length / 2].Id : null;
            List<object> items = new List<object>();
            foreach (string brightnessArgument in brightnessArguments)
            {
                string value = brightnessArgument.Substring(UiStrings.aOe().Length);
                int separatorIndex = value.LastIndexOf(':');
                // LastIndexOf keeps colons inside the id. A missing separator or an empty id is
                // rejected, as is a target that is not a uint or is over 100. "ABC:75" gives id
                // ABC and target 75, while "ABC:150" throws.
                if (separatorIndex <= 0 || !uint.TryParse(value.Substring(separatorIndex + 1), out uint retryCount) || retryCount > 100)
                {
                    throw new InvalidOperationException(UiStrings.app() + value);
                }
                string monitorId = value.Substring(0, separatorIndex);
                if (string.Equals(monitorId, snapshotKey, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(UiStrings.apQ());
                }
                MonitorItemViewModel? selectedMonitor = mainViewModel.Monitors.FirstOrDefault(monitor => string.Equals(monitor.Id, monitorId, StringComparison.OrdinalIgnoreCase));
                if (selectedMonitor == null)
                {
                    throw new InvalidOperationException(UiStrings.apq() + monitorId);
                }
                double scale = selectedMonitor.Brightness;
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Input is armed before the value is set. Elapsed time covers the set and the wait
                // for brightness to go idle, and Status is read after that wait.
                selectedMonitor.ArmBrightnessInput();
                selectedMonitor.Brightness = retryCount;
                await selectedMonitor.GetBrightnessIdle();
                stopwatch.Stop();
                items.Add(new
                {
                    selectedMonitor.Id,
                    selectedMonitor.Name,
                    Before = scale,
                    Target = retryCount,
                    stopwatch.ElapsedMilliseconds,
                    mainViewModel.Status
                });
            }

            string? reportArgument = arguments.FirstOrDefault(argument => argument.StartsWith(UiStrings.aOF(), StringComparison.OrdinalIgnoreCase));
            if (reportArgument != null)
            {
                string reportPath = reportArgument.Substring(UiStrings.aOF().Length).Trim('"');
                // GetDirectoryName returns null for a root path, which throws. A bare file name
                // gives an empty directory, so none is created and the relative path is written as
                // given.
                string reportDirectory = Path.GetDirectoryName(reportPath) ?? throw new InvalidOperationException(UiStrings.apR());
                if (reportDirectory.Length != 0)
                {
                    Directory.CreateDirectory(reportDirectory);
                }
                File.WriteAllText(reportPath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
            }

            // A brightness run always ends here, so RunStartupAsync is never reached.
            Shutdown();
            return;
        }

        // All other scripted runs end here, with the flags and the objects gathered above.
        await RunStartupAsync(arguments, isFirstRun, hasChanged, lockObject, cachePath, isValid);
    }
}
