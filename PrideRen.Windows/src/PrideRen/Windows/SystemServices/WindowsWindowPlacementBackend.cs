/*
 * Finds top-level application windows on Windows, reports monitor geometry, and restores or moves
 * one window at a time, checking the window before and after each native call. Every public
 * operation first switches the calling thread to the per-monitor-aware v2 DPI context and restores
 * the previous context in a finally block, so all coordinates read and written share one DPI mode.
 * Candidate windows come from TryCreateCandidate, which applies visibility, ownership, style,
 * cloaking and process filters. Each mutating call re-runs that filter together with the process
 * id and identity match, so a closed or reused handle is skipped rather than changed. Outcomes are
 * returned as WindowPlacementNativeResult values built by the private Success, Failure,
 * SkippedNativeError and error-mapping helpers.
 */
using System.Runtime.InteropServices;
using Brightness.Backends;
using DisplayInfo.Query;
using Messages;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Windows.SystemServices;

/// <summary>Windows User32-backed single-window placement implementation.</summary>
public sealed class WindowsWindowPlacementBackend : IWindowPlacementBackend
{
    /// <summary>
    /// Process and top-level window calls: window enumeration, shell and desktop handles, process
    /// ids and opening processes.
    /// </summary>
    private readonly IProcessApi _nativeMethods;
    /// <summary>
    /// Optional; passed unchanged to every identity.Matches call, and may be null when the public
    /// constructor is used.
    /// </summary>
    private readonly PrideRen.Core.Models.IWindowPlacementIdentityFileSystem? _identityFileSystem;
    /// <summary>
    /// Per-window and per-monitor queries and changes: styles, placement data, bounds, show state
    /// and the thread DPI context.
    /// </summary>
    private readonly IWindowQuery _placementApi;
    /// <summary>
    /// Only used as a number embedded in the message returned when the retry of a move still lands
    /// off target.
    /// </summary>
    private const int ScwClientFrameRelative = 0x00000002;
    /// <summary>
    /// Passed as a handle value to SetThreadDpiAwarenessContext when entering the per-monitor-aware
    /// v2 context.
    /// </summary>
    private const int DpiAwarenessContextPerMonitorAwareV2 = -4;
    private const int SwRestore = 9;
    /// <summary>
    /// Together with ErrorElevationRequired, this error code turns a native failure into a Skipped
    /// result instead of Failed.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorElevationRequired = 740;

    /// <summary>
    /// Builds the real query and native adapters with no identity file system.
    /// </summary>
    public WindowsWindowPlacementBackend()
        : this(new DefaultWindowSystemQuery(), new WindowNativeAdapter(), null)
    {
    }

    /// <summary>
    /// Lets callers supply their own adapters; both adapters are required and the identity file
    /// system is optional.
    /// </summary>
    internal WindowsWindowPlacementBackend(
        IProcessApi userWindowApi,
        IWindowQuery windowPlacementApi,
        PrideRen.Core.Models.IWindowPlacementIdentityFileSystem? identityFileSystem = null)
    {
        // A null adapter fails here at construction instead of at the first window call.
        _nativeMethods = userWindowApi ?? throw new ArgumentNullException(StringTable.GetString20());
        _placementApi = windowPlacementApi ?? throw new ArgumentNullException(StringTable.GetString44());
        _identityFileSystem = identityFileSystem;
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowPlacementGeometry> ReadGeometry()
        => ReadGeometry(Array.Empty<MonitorSnapshot>());

    /// <inheritdoc />
    public IReadOnlyList<WindowPlacementGeometry> ReadGeometry(IReadOnlyList<MonitorSnapshot> monitors)
    {
        // When the context switch fails, nothing else is queried and the result is empty; no
        // restore is needed because nothing was changed.
        var previousContext = EnterPerMonitorAwareV2Context(out var success);
        if (!success)
        {
            return Array.Empty<WindowPlacementGeometry>();
        }

        try
        {
            // Maps trimmed display paths to snapshots, ignoring case. A path shared by two or more
            // monitors is dropped entirely, so for example two monitors both reporting the same
            // path give no entry and no geometry for either.
            var activeMonitorsByPath = monitors
                .Where(monitor => !string.IsNullOrWhiteSpace(monitor.Identity.DisplayPath))
                .GroupBy(monitor => NormalizeMonitorPath(monitor.Identity.DisplayPath), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() == 1)
                .ToDictionary(
                    group => group.Key,
                    group => group.Single(),
                    StringComparer.OrdinalIgnoreCase);
            // GDI devices go through the same rules: both path and device name must be present,
            // and any path reported by more than one device is dropped.
            var activeGdiDevices = _placementApi.GetMonitors()
                .Where(device => !string.IsNullOrWhiteSpace(device.GetPath()) && !string.IsNullOrWhiteSpace(device.GetDeviceName()))
                .GroupBy(device => NormalizeMonitorPath(device.GetPath()), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() == 1)
                .Select(group => group.Single())
                .ToArray();

            var snapshots = new List<WindowPlacementGeometry>();
            // A device produces geometry only when its path matches exactly one caller monitor and
            // a placement can be read for its device name with positive width and height; anything
            // else is skipped silently.
            foreach (var device in activeGdiDevices)
            {
                var normalizedDevicePath = NormalizeMonitorPath(device.GetPath());
                if (!activeMonitorsByPath.TryGetValue(normalizedDevicePath, out var monitor)
                    || !_placementApi.TryGetPlacement(device.GetDeviceName(), out var confirmedDevice)
                    || confirmedDevice.Width <= 0
                    || confirmedDevice.Height <= 0)
                {
                    continue;
                }

                // The monitor's stable id and display path come from the caller's snapshot, while
                // the rectangle comes from the native placement that was just read.
                snapshots.Add(new WindowPlacementGeometry(
                    monitor.Identity.StableId,
                    monitor.Identity.DisplayPath,
                    confirmedDevice));
            }

            return snapshots;
        }
        finally
        {
            RestoreContext(previousContext);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowPlacementWindow> FindEligibleWindows(
        string normalizedExecutablePath)
    {
        // Turns a plain path into an ExactPath identity, normalizing the path and executable name
        // again; the two string.Empty values leave the other identity fields blank.
        return FindEligibleWindows(new WindowPlacementApplicationIdentity(
            WindowPlacementIdentityKind.ExactPath,
            ApplicationAutomationMatcher.NormalizeExecutablePath(normalizedExecutablePath),
            string.Empty,
            string.Empty,
            ApplicationAutomationMatcher.NormalizeExecutableName(normalizedExecutablePath)));
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowPlacementWindow> FindEligibleWindows(
        WindowPlacementApplicationIdentity identity)
    {
        var previousContext = EnterPerMonitorAwareV2Context(out var success);
        if (!success)
        {
            return Array.Empty<WindowPlacementWindow>();
        }

        try
        {
            // Minimized windows are kept here, unlike in EnumerateAllEligibleWindows.
            return EnumerateEligibleWindowsCore(identity);
        }
        finally
        {
            RestoreContext(previousContext);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowPlacementWindow> EnumerateAllEligibleWindows()
    {
        var previousContext = EnterPerMonitorAwareV2Context(out var success);
        if (!success)
        {
            return Array.Empty<WindowPlacementWindow>();
        }

        try
        {
            var snapshots = new List<WindowPlacementWindow>();
            foreach (var windowHandle in _nativeMethods.EnumerateWindows())
            {
                // Minimized windows are left out of this list, so it only contains windows whose
                // bounds can be used directly.
                if (!TryCreateCandidate(windowHandle, out var processId, out var path, out var isMinimized, out var isMaximized, out var title, out var currentBounds, out var applicationUserModelId)
                    || isMinimized)
                {
                    continue;
                }

                snapshots.Add(new WindowPlacementWindow(
                    windowHandle,
                    processId,
                    path,
                    true,
                    true,
                    isMinimized,
                    isMaximized,
                    title,
                    currentBounds,
                    applicationUserModelId));
            }

            return snapshots;
        }
        finally
        {
            RestoreContext(previousContext);
        }
    }

    /// <summary>
    /// Runs inside a DPI context already entered by the caller. It returns every filtered top-level
    /// window whose path or AUMID matches the identity.
    /// </summary>
    private IReadOnlyList<WindowPlacementWindow> EnumerateEligibleWindowsCore(
        WindowPlacementApplicationIdentity identity)
    {
        var snapshots = new List<WindowPlacementWindow>();
        foreach (var windowHandle in _nativeMethods.EnumerateWindows())
        {
            if (TryCreateCandidate(windowHandle, out var processId, out var path, out var isMinimized, out var isMaximized, out var title, out var currentBounds, out var applicationUserModelId)
                && identity.Matches(path, applicationUserModelId, _identityFileSystem))
            {
                snapshots.Add(new WindowPlacementWindow(
                    windowHandle,
                    processId,
                    path,
                    true,
                    true,
                    isMinimized,
                    isMaximized,
                    title,
                    currentBounds,
                    applicationUserModelId));
            }
        }

        return snapshots;
    }

    /// <inheritdoc />
    public WindowPlacementWindow? RevalidateWindow(WindowPlacementWindow window, string normalizedExecutablePath)
    {
        return RevalidateWindow(window, new WindowPlacementApplicationIdentity(
            WindowPlacementIdentityKind.ExactPath,
            ApplicationAutomationMatcher.NormalizeExecutablePath(normalizedExecutablePath),
            string.Empty,
            string.Empty,
            ApplicationAutomationMatcher.NormalizeExecutableName(normalizedExecutablePath)));
    }

    /// <inheritdoc />
    public WindowPlacementWindow? RevalidateWindow(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity)
    {
        var previousContext = EnterPerMonitorAwareV2Context(out var success);
        if (!success)
        {
            return null;
        }

        try
        {
            // Checking the process id as well as the identity guards against a handle that has
            // since been reused by another process running the same executable.
            if (!TryCreateCandidate(window.Handle, out var observedProcessId, out var observedPath, out var observedIsMinimized, out var observedIsMaximized, out var observedTitle, out var observedBounds, out var observedAumid)
                || observedProcessId != window.ProcessId
                || !identity.Matches(observedPath, observedAumid, _identityFileSystem))
            {
                return null;
            }

            // Handle and ProcessId are kept from the original record; every other field is
            // replaced with the newly observed value.
            return window with
            {
                ExecutablePath = observedPath,
                IsMinimized = observedIsMinimized,
                IsMaximized = observedIsMaximized,
                Title = observedTitle,
                CurrentBounds = observedBounds,
                ApplicationUserModelId = observedAumid
            };
        }
        finally
        {
            RestoreContext(previousContext);
        }
    }

    /// <inheritdoc />
    public WindowPlacementNativeResult RestoreToNormal(
        WindowPlacementWindow window,
        string normalizedExecutablePath)
    {
        return RestoreToNormal(window, new WindowPlacementApplicationIdentity(
            WindowPlacementIdentityKind.ExactPath,
            ApplicationAutomationMatcher.NormalizeExecutablePath(normalizedExecutablePath),
            string.Empty,
            string.Empty,
            ApplicationAutomationMatcher.NormalizeExecutableName(normalizedExecutablePath)));
    }

    /// <inheritdoc />
    public WindowPlacementNativeResult RestoreToNormal(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity)
    {
        // Failing to enter the DPI context is a Failure, not a Skip, because nothing about the
        // window is known yet.
        var previousContext = EnterPerMonitorAwareV2Context(out var success);
        if (!success)
        {
            return Failure(StringTable.GetString45());
        }

        try
        {
            if (!IsCandidateStillValid(window, identity))
            {
                return SkippedNativeError(StringTable.GetString46());
            }

            // A window that is already neither minimized nor maximized counts as a success without
            // any native change.
            if (!_placementApi.IsMinimized(window.Handle) && !_placementApi.IsMaximized(window.Handle))
            {
                return Success(StringTable.GetString47());
            }

            if (!_placementApi.TryGetPlacementData(window.Handle, out var placement, out var placementLastError))
            {
                var placementDetail = $"{StringTable.GetString48()}{placementLastError}{StringTable.GetString6()}";
                // Access denied or elevation required means a more privileged process owns the
                // window, so the result is Skipped; any other read error is a Failure.
                return IsAccessDenied(placementLastError)
                    ? SkippedNativeError(placementDetail)
                    : Failure(placementDetail);
            }

            // Marks up the placement data before it is written back: the marshalled size of
            // WindowPlacementData goes into Length, bit 1 of Flags is cleared and ShowCmd is set
            // to 4. These fields must be set here, after the read, because the read fills the
            // whole struct.
            placement.Length = (uint)Marshal.SizeOf<WindowPlacementData>();
            placement.Flags &= ~2u;
            placement.ShowCmd = 4u;
            // A failed write does not end the operation: its error code is kept and reported with
            // whichever outcome the later checks reach.
            int? setPlacementError = !_placementApi.TrySetPlacementData(window.Handle, placement, out var setPlacementLastError)
                ? setPlacementLastError
                : null;

            // The window is checked again after the write, since the write can close it or change
            // its state.
            if (!IsCandidateStillValid(window, identity, out var isMinimized, out var isMaximized))
            {
                return SkippedNativeError(FormatWithLastError(StringTable.GetString49(), setPlacementError));
            }

            // If the placement write alone brought the window to normal, success depends only on
            // whether the write itself reported an error.
            if (!isMinimized && !isMaximized)
            {
                return !setPlacementError.HasValue
                    ? Success(StringTable.GetString51())
                    : FromLastError(StringTable.GetString50(), setPlacementError.Value);
            }

            // A hung window is not sent ShowWindow; the result carries the placement write error,
            // or a plain Failure when there was none.
            if (_placementApi.IsHung(window.Handle))
            {
                return FromLastError(StringTable.GetString52(), setPlacementError);
            }

            // Falls back to a direct restore command. Its return value is not checked; the
            // following revalidation decides the outcome.
            _placementApi.ShowWindow(window.Handle, SwRestore);
            if (!IsCandidateStillValid(window, identity, out isMinimized, out isMaximized))
            {
                return SkippedNativeError(FormatWithLastError(StringTable.GetString53(), setPlacementError));
            }

            // Success still includes any earlier placement-write error in its text; a window still
            // minimized or maximized is a Failure, or a Skip when that error was access denied.
            return !isMinimized && !isMaximized
                ? Success(FormatWithLastError(StringTable.GetString55(), setPlacementError))
                : FromLastError(StringTable.GetString54(), setPlacementError);
        }
        finally
        {
            RestoreContext(previousContext);
        }
    }

    /// <inheritdoc />
    public WindowPlacementNativeResult Move(
        WindowPlacementWindow window,
        string normalizedExecutablePath,
        WindowPlacementRect bounds)
    {
        return Move(window, new WindowPlacementApplicationIdentity(
            WindowPlacementIdentityKind.ExactPath,
            ApplicationAutomationMatcher.NormalizeExecutablePath(normalizedExecutablePath),
            string.Empty,
            string.Empty,
            ApplicationAutomationMatcher.NormalizeExecutableName(normalizedExecutablePath)),
            bounds);
    }

    /// <inheritdoc />
    public WindowPlacementNativeResult Move(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity,
        WindowPlacementRect bounds)
    {
        // Empty or negative sizes are rejected before any native call or DPI context switch.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return Failure(StringTable.GetString56());
        }

        var previousContext = EnterPerMonitorAwareV2Context(out var success);
        if (!success)
        {
            return Failure(StringTable.GetString45());
        }

        try
        {
            // The bounds read here become boundsBefore and are recorded in every result after this
            // point.
            if (!IsCandidateStillValid(window, identity, out var isMinimized, out var isMaximized, out var boundsBefore))
            {
                return SkippedNativeError(StringTable.GetString57());
            }

            // Minimized or maximized windows are not moved; RestoreToNormal has to bring them to
            // normal first.
            if (isMinimized || isMaximized)
            {
                return SkippedNativeError(StringTable.GetString58());
            }

            if (boundsBefore is null)
            {
                return Failure(StringTable.GetString59(), requestedBounds: bounds);
            }

            // On a failed first move, firstMoveApplied is false and the error code goes into both
            // the message and firstMoveError.
            if (!_placementApi.TrySetBounds(window.Handle, bounds, out var moveLastError))
            {
                return FromNativeError(
                    StringTable.GetString60(),
                    moveLastError,
                    boundsBefore,
                    bounds,
                    false,
                    moveLastError);
            }

            // Bounds are read directly right after the move; this value is the fallback whenever
            // the revalidation below has no rectangle.
            WindowPlacementRect? afterMoveRect = _placementApi.TryGetBounds(window.Handle, out var afterWindowRect)
                ? afterWindowRect
                : null;

            if (!IsCandidateStillValid(window, identity, out var postMoveMinimized, out var postMoveMaximized, out var postMoveRect))
            {
                return Failure(
                    StringTable.GetString61(),
                    boundsBefore,
                    bounds,
                    firstMoveApplied: true,
                    boundsAfterFirstMove: afterMoveRect);
            }

            if (postMoveMinimized || postMoveMaximized)
            {
                return Failure(
                    StringTable.GetString62(),
                    boundsBefore,
                    bounds,
                    firstMoveApplied: true,
                    boundsAfterFirstMove: postMoveRect ?? afterMoveRect);
            }

            // A first move counts as successful only when every edge lands within 2 pixels of the
            // request; for example a requested left of 100 accepts 98 to 102 but not 103.
            if (postMoveRect is { } firstResult && IsClose(firstResult, bounds))
            {
                return Success(
                    StringTable.GetString63(),
                    boundsBefore,
                    bounds,
                    true,
                    firstResult);
            }

            // A single retry with the same bounds, made when the first move landed more than 2
            // pixels off on some edge or no rectangle could be read after it.
            if (!_placementApi.TrySetBounds(window.Handle, bounds, out var retryLastError))
            {
                // Positional arguments: firstMoveApplied true with no error, the bounds after the
                // first move, then secondMoveApplied false with the retry error.
                return FromNativeError(
                    StringTable.GetString64(),
                    retryLastError,
                    boundsBefore,
                    bounds,
                    true,
                    null,
                    postMoveRect ?? afterMoveRect,
                    false,
                    retryLastError);
            }

            WindowPlacementRect? afterRetryRect = _placementApi.TryGetBounds(window.Handle, out var afterRetryWindowRect)
                ? afterRetryWindowRect
                : null;

            // From here on each result records both attempts: first applied with no error, second
            // applied with its out error code, and the bounds seen after each.
            if (!IsCandidateStillValid(window, identity, out var postRetryMinimized, out var postRetryMaximized, out var postRetryRect))
            {
                return Failure(
                    StringTable.GetString65(),
                    boundsBefore,
                    bounds,
                    true,
                    null,
                    true,
                    retryLastError,
                    postMoveRect ?? afterMoveRect,
                    afterRetryRect);
            }

            if (postRetryMinimized || postRetryMaximized)
            {
                return Failure(
                    StringTable.GetString66(),
                    boundsBefore,
                    bounds,
                    true,
                    null,
                    true,
                    retryLastError,
                    postMoveRect ?? afterMoveRect,
                    postRetryRect ?? afterRetryRect);
            }

            // With no readable rectangle after the retry, the result cannot be confirmed, so it is
            // reported as a Failure.
            if (!postRetryRect.HasValue)
            {
                return Failure(
                    StringTable.GetString67(),
                    boundsBefore,
                    bounds,
                    true,
                    null,
                    true,
                    retryLastError,
                    postMoveRect ?? afterMoveRect,
                    afterRetryRect);
            }

            var retryResult = postRetryRect.Value;
            // Still more than 2 pixels off on some edge after the retry: the result is a Failure,
            // with the constant's value placed inside the message text.
            if (!IsClose(retryResult, bounds))
            {
                return Failure(
                    $"{StringTable.GetString68()}{StringTable.GetString69()}{ScwClientFrameRelative}{StringTable.GetString70()}",
                    boundsBefore,
                    bounds,
                    true,
                    null,
                    true,
                    retryLastError,
                    postMoveRect ?? afterMoveRect,
                    retryResult);
            }

            // Both moves are recorded as applied, with the first move's bounds and the retry's
            // confirmed bounds.
            return Success(
                StringTable.GetString71(),
                boundsBefore,
                bounds,
                true,
                postMoveRect ?? afterMoveRect,
                true,
                retryResult);
        }
        finally
        {
            RestoreContext(previousContext);
        }
    }

    /// <summary>
    /// Shorthand for callers that only need the yes or no answer.
    /// </summary>
    private bool IsCandidateStillValid(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity)
    {
        return IsCandidateStillValid(window, identity, out _, out _);
    }

    /// <summary>
    /// Re-runs the full candidate filter, then requires the same process id as when the window was
    /// found and an identity match.
    /// </summary>
    private bool IsCandidateStillValid(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity,
        out bool isMinimized,
        out bool isMaximized,
        out WindowPlacementRect? currentBounds)
    {
        var valid = TryCreateCandidate(window.Handle, out var processId, out var path, out isMinimized, out isMaximized, out _, out currentBounds, out var applicationUserModelId)
            && processId == window.ProcessId
            && identity.Matches(path, applicationUserModelId, _identityFileSystem);
        // On failure the show-state flags are reset so callers cannot act on them; currentBounds
        // is left as TryCreateCandidate set it.
        if (!valid)
        {
            isMinimized = false;
            isMaximized = false;
        }

        return valid;
    }

    private bool IsCandidateStillValid(
        WindowPlacementWindow window,
        WindowPlacementApplicationIdentity identity,
        out bool isMinimized,
        out bool isMaximized)
    {
        return IsCandidateStillValid(window, identity, out isMinimized, out isMaximized, out _);
    }

    /// <summary>
    /// Applies every eligibility filter and collects the window's state in one pass; it is shared
    /// by enumeration, revalidation and all mutating checks.
    /// </summary>
    private bool TryCreateCandidate(
        IntPtr windowHandle,
        out uint processId,
        out string path,
        out bool isMinimized,
        out bool isMaximized,
        out string? title,
        out WindowPlacementRect? currentBounds,
        out string? applicationUserModelId)
    {
        // Every out value is set to an empty default first, so each early false return leaves them
        // all empty.
        processId = 0;
        path = string.Empty;
        isMinimized = false;
        isMaximized = false;
        title = null;
        currentBounds = null;
        applicationUserModelId = null;

        // A handle qualifies only if all of these hold: it is non-zero and visible, it is neither
        // the shell nor the desktop window, GetAncestor with 2u returns the handle itself,
        // GetOwner returns zero, IsValidWindow is true and IsHung is false.
        if (windowHandle == IntPtr.Zero
            || !_placementApi.IsVisible(windowHandle)
            || windowHandle == _nativeMethods.GetShellWindow()
            || windowHandle == _nativeMethods.GetDesktopWindow()
            || _placementApi.GetAncestor(windowHandle, 2u) != windowHandle
            || _placementApi.GetOwner(windowHandle) != IntPtr.Zero
            || !_nativeMethods.IsValidWindow(windowHandle)
            || _placementApi.IsHung(windowHandle))
        {
            return false;
        }

        // Windows with any of these three style bits set are rejected.
        var exStyle = _placementApi.GetExtendedStyle(windowHandle);
        var style = _placementApi.GetStyle(windowHandle);
        if ((style & 0x40000000L) != 0
            || (exStyle & 0x00000080L) != 0
            || (exStyle & 0x08000000L) != 0)
        {
            return false;
        }

        // If the cloaked state cannot be read, the window is rejected, the same as a cloaked
        // window.
        if (!_placementApi.TryIsCloaked(windowHandle, out var cloaked) || cloaked)
        {
            return false;
        }

        // Rejects a process id of zero, this application's own windows, processes that cannot be
        // opened, and processes with no readable path.
        if (!_nativeMethods.TryGetWindowProcessId(windowHandle, out processId)
            || processId == 0
            || processId == _nativeMethods.GetCurrentProcessId()
            || !_nativeMethods.TryOpenProcess(processId, out var process)
            || string.IsNullOrWhiteSpace(process.GetPath()))
        {
            return false;
        }

        path = process.GetPath();
        applicationUserModelId = WindowPlacementApplicationIdentity.NormalizeAumid(process.GetApplicationUserModelId());
        // Windows hosted by a shared host process are excluded, so one process path does not stand
        // for several applications.
        if (ApplicationAutomationMatcher.IsSharedWindowHost(path))
        {
            return false;
        }

        isMinimized = _placementApi.IsMinimized(windowHandle);
        isMaximized = _placementApi.IsMaximized(windowHandle);
        // Title and bounds are optional: if either read fails, that field stays null while the
        // window still qualifies.
        if (_placementApi.TryGetTitle(windowHandle, out var windowTitle))
        {
            title = windowTitle;
        }

        if (_placementApi.TryGetBounds(windowHandle, out var windowRect))
        {
            currentBounds = windowRect;
        }

        return true;
    }

    /// <summary>
    /// Returns the thread's previous context, which RestoreContext later needs. A zero return from
    /// the native call means failure, and callers then skip the try block entirely.
    /// </summary>
    private IntPtr EnterPerMonitorAwareV2Context(out bool success)
    {
        var context = _placementApi.SetThreadDpiAwarenessContext(new IntPtr(DpiAwarenessContextPerMonitorAwareV2));
        if (context == IntPtr.Zero)
        {
            success = false;
            return IntPtr.Zero;
        }

        success = true;
        return context;
    }

    /// <summary>
    /// The return value is ignored; restore failures are not reported.
    /// </summary>
    private void RestoreContext(IntPtr previousContext)
    {
        _placementApi.SetThreadDpiAwarenessContext(previousContext);
    }

    /// <summary>
    /// Trims the path and turns null into an empty string, so lookups match after trimming and,
    /// through the comparers above, ignoring case.
    /// </summary>
    private static string NormalizeMonitorPath(string path)
        => (path ?? string.Empty).Trim();

    /// <summary>
    /// Allows a tolerance of 2 pixels on each of the four edges independently.
    /// </summary>
    private static bool IsClose(WindowPlacementRect actual, WindowPlacementRect expected)
        => Diff(actual.Left, expected.Left) <= 2 && Diff(actual.Top, expected.Top) <= 2 && Diff(actual.Right, expected.Right) <= 2 && Diff(actual.Bottom, expected.Bottom) <= 2;

    /// <summary>
    /// Subtracts in long arithmetic, so extreme values such as int.MinValue against int.MaxValue
    /// cannot overflow before Abs.
    /// </summary>
    private static long Diff(int a, int b) => Math.Abs((long)a - (long)b);

    private static bool IsAccessDenied(int lastError)
        => lastError == ErrorAccessDenied || lastError == ErrorElevationRequired;

    /// <summary>
    /// Error codes 5 and 740 give Skipped and any other value gives Failed; the code is appended to
    /// the detail text between two string-table fragments.
    /// </summary>
    private static WindowPlacementNativeResult FromNativeError(
        string detail,
        int lastError,
        WindowPlacementRect? boundsBefore,
        WindowPlacementRect requestedBounds,
        bool firstMoveApplied,
        int? firstMoveError,
        WindowPlacementRect? boundsAfterFirstMove = null,
        bool? secondMoveApplied = null,
        int? secondMoveError = null,
        WindowPlacementRect? boundsAfterSecondMove = null)
    {
        var status = IsAccessDenied(lastError)
            ? WindowPlacementNativeStatus.Skipped
            : WindowPlacementNativeStatus.Failed;
        return new WindowPlacementNativeResult(
            status,
            $"{detail}{StringTable.GetString72()}{lastError}{StringTable.GetString6()}",
            null,
            boundsBefore,
            requestedBounds,
            firstMoveApplied,
            firstMoveError,
            secondMoveApplied,
            secondMoveError,
            boundsAfterFirstMove,
            boundsAfterSecondMove);
    }

    /// <summary>
    /// Success results never carry move error codes; both error slots are always null.
    /// </summary>
    private static WindowPlacementNativeResult Success(
        string detail,
        WindowPlacementRect? boundsBefore = null,
        WindowPlacementRect? requestedBounds = null,
        bool? firstMoveApplied = null,
        WindowPlacementRect? boundsAfterFirstMove = null,
        bool? secondMoveApplied = null,
        WindowPlacementRect? boundsAfterSecondMove = null)
        => new(
            WindowPlacementNativeStatus.Success,
            detail,
            null,
            boundsBefore,
            requestedBounds,
            firstMoveApplied,
            null,
            secondMoveApplied,
            null,
            boundsAfterFirstMove,
            boundsAfterSecondMove);

    /// <summary>
    /// Every field except the detail is optional, so early failures pass only a message and later
    /// ones pass the full two-attempt record.
    /// </summary>
    private static WindowPlacementNativeResult Failure(
        string detail,
        WindowPlacementRect? boundsBefore = null,
        WindowPlacementRect? requestedBounds = null,
        bool? firstMoveApplied = null,
        int? firstMoveError = null,
        bool? secondMoveApplied = null,
        int? secondMoveError = null,
        WindowPlacementRect? boundsAfterFirstMove = null,
        WindowPlacementRect? boundsAfterSecondMove = null)
        => new(
            WindowPlacementNativeStatus.Failed,
            detail,
            null,
            boundsBefore,
            requestedBounds,
            firstMoveApplied,
            firstMoveError,
            secondMoveApplied,
            secondMoveError,
            boundsAfterFirstMove,
            boundsAfterSecondMove);

    /// <summary>
    /// A skip carries only status and detail; every bounds and move field is null.
    /// </summary>
    private static WindowPlacementNativeResult SkippedNativeError(string detail)
        => new(
            WindowPlacementNativeStatus.Skipped,
            detail,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);

    /// <summary>
    /// A null error returns the detail unchanged; otherwise the code is placed before the detail
    /// between two string-table fragments.
    /// </summary>
    private static string FormatWithLastError(string detail, int? lastError)
    {
        if (lastError is null)
        {
            return detail;
        }

        return $"{StringTable.GetString73()}{lastError.Value}{StringTable.GetString74()}{detail}";
    }

    /// <summary>
    /// With no error code this is a plain Failure; with one, the status follows the same
    /// access-denied mapping as FromNativeError, but no bounds are attached.
    /// </summary>
    private static WindowPlacementNativeResult FromLastError(
        string detail,
        int? lastError)
    {
        if (!lastError.HasValue)
        {
            return Failure(detail);
        }

        var status = IsAccessDenied(lastError.Value)
            ? WindowPlacementNativeStatus.Skipped
            : WindowPlacementNativeStatus.Failed;
        return new WindowPlacementNativeResult(
            status,
            FormatWithLastError(detail, lastError),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }
}
