/*
 * Declares the small services the core uses to change displays and system behaviour, one interface
 * per concern so each can be implemented or replaced on its own. Display setters take a
 * MonitorSnapshot as the target, run asynchronously with an optional cancellation token, and
 * report their outcome as a MonitorOperationResult. The remaining interfaces cover
 * foreground-change notification, local logging, sleep prevention, settings persistence, startup
 * registration and the Windows light or dark theme.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IDisplayRefreshRateService
{
    /// <summary>
    /// The rate is a double, so non-integer refresh rates can be requested.
    /// </summary>
    Task<MonitorOperationResult> SetRefreshRateAsync(MonitorSnapshot target, double hertz, CancellationToken cancellationToken = default);
}

public interface IDisplayResolutionService
{
    Task<MonitorOperationResult> SetResolutionAsync(MonitorSnapshot target, int width, int height, CancellationToken cancellationToken = default);
}

public interface IDisplayScaleService
{
    /// <summary>
    /// The percentage is unsigned, so a negative scale cannot be passed.
    /// </summary>
    Task<MonitorOperationResult> SetScaleAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default);
}

/// <summary>
/// Changed carries no arguments, so handlers must query the foreground state themselves after being
/// notified.
/// </summary>
public interface IForegroundEventSource : IDisposable
{
    event Action? Changed;

    void Start();

    void Stop();
}

public interface IGpuColorProvider
{
    Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saturation is an unsigned percentage, like scale.
    /// </summary>
    Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default);
}

public interface IHdrService
{
    Task<HdrState> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default);

    Task<MonitorOperationResult> SetHdrEnabledAsync(MonitorSnapshot target, bool enabled, CancellationToken cancellationToken = default);
}

public interface ILocalLog
{
    IReadOnlyList<DiagnosticEntry> Recent { get; }

    void Information(string area, string message);

    void Error(string area, string message, Exception? exception = null);
}

public interface IPreventSleepService : IDisposable
{
    bool IsActive { get; }

    void SetActive(bool enabled);
}

public interface IPrimaryDisplayService
{
    /// <summary>
    /// The active monitor list is passed with the target so the implementation can see the other
    /// displays in the current set.
    /// </summary>
    Task<MonitorOperationResult> SetPrimaryAsync(MonitorSnapshot target, IReadOnlyList<MonitorSnapshot> activeMonitors, CancellationToken cancellationToken = default);
}

public interface ISettingsStore
{
    string SettingsPath { get; }

    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}

public interface IStartupService
{
    bool IsEnabled { get; }

    void SetEnabled(bool enabled);
}

public interface IWindowsThemeService
{
    void ToggleTheme();

    bool IsLightTheme();
}
