/*
 * Implements the startup service through the packaged-app StartupTask with a fixed task id,
 * blocking synchronously on each WinRT call. Every operation fetches the task afresh, so its state
 * is never cached between calls.
 */
using PrideRen.Core.Abstractions;
using Windows.ApplicationModel;

namespace PrideRen.Windows.SystemServices;

public sealed class PackageStartupService : IStartupService
{
    private const string TaskId = "MoniTweakStartup";

    /// <summary>
    /// EnabledByPolicy also counts as on, so startup forced by policy reads as enabled.
    /// </summary>
    public bool IsEnabled => IsEnabledState(GetStateAsync().GetAwaiter().GetResult());

    public void SetEnabled(bool enabled)
    {
        if (enabled) EnableAsync().GetAwaiter().GetResult();
        else
            DisableAsync().GetAwaiter().GetResult();
    }

    internal static bool IsEnabledState(StartupTaskState state)
    {
        return state == StartupTaskState.Enabled || state == StartupTaskState.EnabledByPolicy;
    }

    internal static bool IsDisabledState(StartupTaskState state)
    {
        return state == StartupTaskState.Disabled;
    }

    private static async Task<StartupTaskState> GetStateAsync()
    {
        var task = await StartupTask.GetAsync(TaskId).AsTask().ConfigureAwait(false);
        return task.State;
    }

    private static async Task EnableAsync()
    {
        var task = await StartupTask.GetAsync(TaskId).AsTask().ConfigureAwait(false);
        // Enabling is requested only from plain Disabled. DisabledByUser and DisabledByPolicy are
        // left as they are, and the state returned by the request is ignored.
        if (IsDisabledState(task.State))
            await task.RequestEnableAsync().AsTask().ConfigureAwait(false);
    }

    private static async Task DisableAsync()
    {
        var task = await StartupTask.GetAsync(TaskId).AsTask().ConfigureAwait(false);
        // Disable is called whatever the current state is.
        task.Disable();
    }
}
