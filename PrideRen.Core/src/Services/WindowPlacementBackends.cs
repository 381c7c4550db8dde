/*
 * Supplies a window placement backend that sees no displays and no eligible windows, revalidates
 * every window to null, and answers each restore or move with a Failed result carrying the
 * localized operation-failed text. NoOpWindowPlacementService only hands that backend to
 * WindowPlacementService.
 */
using PrideRen.Core.Models;
using System.Collections.Generic;

namespace PrideRen.Core.Services;

public sealed class NoOpWindowPlacementBackend : IWindowPlacementBackend
{
    public IReadOnlyList<WindowPlacementGeometry> ReadGeometry() =>
        [];

    public IReadOnlyList<WindowPlacementWindow> FindEligibleWindows(string normalizedExecutablePath) =>
        [];

    public WindowPlacementWindow? RevalidateWindow(
        WindowPlacementWindow window,
        string normalizedExecutablePath) =>
        null;

    /// <summary>
    /// Restore and move never touch a window, and the status is always Failed, never success.
    /// </summary>
    public WindowPlacementNativeResult RestoreToNormal(
        WindowPlacementWindow window,
        string normalizedExecutablePath) =>
        new(WindowPlacementNativeStatus.Failed, Localization.Strings.WindowPlacementFailureOperationFailed);

    public WindowPlacementNativeResult Move(
        WindowPlacementWindow window,
        string normalizedExecutablePath,
        WindowPlacementRect bounds) =>
        new(WindowPlacementNativeStatus.Failed, Localization.Strings.WindowPlacementFailureOperationFailed);
}

public sealed class NoOpWindowPlacementService()
    : WindowPlacementService(new NoOpWindowPlacementBackend());
