/*
 * Defines the window and native-result records and the contract a platform backend fulfils to read
 * geometry, find and revalidate eligible windows, and restore or move them. Each overload that
 * takes an application identity falls back to its path-based counterpart, passing only the
 * identity's executable path. A backend that overrides only the required members therefore matches
 * windows by executable path alone. The native result carries a status plus optional bounds and
 * positioning outcomes for the first and retry attempts.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed record WindowPlacementWindow(
    IntPtr Handle,
    uint ProcessId,
    string ExecutablePath,
    bool IsVisible = true,
    bool IsEligible = true,
    bool IsMinimized = false,
    bool IsMaximized = false,
    string? Title = null,
    WindowPlacementRect? CurrentBounds = null,
    string? ApplicationUserModelId = null
)
{
    /// <summary>
    /// Rebuilt on every access. The kind is PackagedAumid only when the normalized AUMID has
    /// nonzero length, and ExactPath otherwise; the path and executable name both come from
    /// ExecutablePath.
    /// </summary>
    public WindowPlacementApplicationIdentity Identity =>
        new(
            WindowPlacementApplicationIdentity.NormalizeAumid(ApplicationUserModelId).Length > 0
                ? WindowPlacementIdentityKind.PackagedAumid
                : WindowPlacementIdentityKind.ExactPath,
            WindowPlacementIdentity.NormalizePath(ExecutablePath),
            WindowPlacementApplicationIdentity.NormalizeAumid(ApplicationUserModelId),
            string.Empty,
            WindowPlacementIdentity.NormalizeExecutableName(ExecutablePath));
}

public sealed record WindowPlacementNativeResult(
    WindowPlacementNativeStatus Status,
    string Message,
    Exception? Exception = null,
    WindowPlacementRect? BeforeBounds = null,
    WindowPlacementRect? TargetBounds = null,
    bool? SetWindowPosSucceeded = null,
    int? SetWindowPosError = null,
    bool? RetrySetWindowPosSucceeded = null,
    int? RetrySetWindowPosError = null,
    WindowPlacementRect? ImmediateBounds = null,
    WindowPlacementRect? RetryBounds = null
)
{
    /// <summary>
    /// Only the Success status counts, even when bounds or positioning fields are filled in.
    /// </summary>
    public bool IsSuccess => Status == WindowPlacementNativeStatus.Success;
}

public interface IWindowPlacementBackend
{
    IReadOnlyList<WindowPlacementGeometry> ReadGeometry();

    /// <summary>
    /// The default ignores the supplied monitors and reads geometry as the parameterless overload
    /// does.
    /// </summary>
    IReadOnlyList<WindowPlacementGeometry> ReadGeometry(IReadOnlyList<MonitorSnapshot> monitors)
    {
        return ReadGeometry();
    }

    /// <summary>
    /// Backends that do not override this report no windows at all.
    /// </summary>
    IReadOnlyList<WindowPlacementWindow> EnumerateAllEligibleWindows()
    {
        return [];
    }

    IReadOnlyList<WindowPlacementWindow> FindEligibleWindows(string normalizedExecutablePath);

    /// <summary>
    /// The AUMID and identity kind are dropped here; a packaged app is matched by executable path
    /// unless this is overridden.
    /// </summary>
    IReadOnlyList<WindowPlacementWindow> FindEligibleWindows(
        WindowPlacementApplicationIdentity identity)
    {
        return FindEligibleWindows(identity.ExecutablePath);
    }

    WindowPlacementWindow? RevalidateWindow(WindowPlacementWindow window, string normalizedExecutablePath);

    /// <summary>
    /// Same path-only fallback as FindEligibleWindows.
    /// </summary>
    WindowPlacementWindow? RevalidateWindow(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity)
    {
        return RevalidateWindow(window, identity.ExecutablePath);
    }

    WindowPlacementNativeResult RestoreToNormal(WindowPlacementWindow window, string normalizedExecutablePath);

    WindowPlacementNativeResult RestoreToNormal(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity)
    {
        return RestoreToNormal(window, identity.ExecutablePath);
    }

    WindowPlacementNativeResult Move(
        WindowPlacementWindow window,
        string normalizedExecutablePath,
        WindowPlacementRect bounds);

    /// <summary>
    /// Forwards with the bounds unchanged; only the identity is reduced to its path.
    /// </summary>
    WindowPlacementNativeResult Move(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity,
        WindowPlacementRect bounds)
    {
        return Move(window, identity.ExecutablePath, bounds);
    }
}
