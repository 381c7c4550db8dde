/*
 * Turns top-level windows into application identities and display names through IProcessApi. The
 * foreground window is classified as identified, unresolved or resolved-but-unidentified. All
 * windows are reduced to a deduplicated, sorted list of running applications. A narrower list
 * keeps only WindowsApps-path processes with an AUMID that are not shared window hosts. A file
 * path can also be described without a running process. The list builders first collect process
 * IDs from windows, skipping the shell, desktop and own process, then open each process and build
 * an identity from its executable path or image name plus a normalized AUMID. Recoverable
 * per-window and per-process failures are swallowed, so one inaccessible process does not abort a
 * list.
 */
using Microsoft.Win32.SafeHandles;
using Brightness.Backends;
using DisplayInfo.Query;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Windows.SystemServices;

public sealed class WindowsApplicationProcessProvider : IApplicationProcessProvider
{
    private readonly IProcessApi nativeApi;

    /// <summary>
    /// The public constructor binds to DefaultWindowSystemQuery as the native backend.
    /// </summary>
    public WindowsApplicationProcessProvider()
        : this(new DefaultWindowSystemQuery())
    {
    }

    internal WindowsApplicationProcessProvider(
        IProcessApi nativeApi)
    {
        this.nativeApi = nativeApi ??
            throw new ArgumentNullException(nameof(nativeApi));
    }

    public ForegroundApplicationResolution ResolveForegroundApplication()
    {
        var foregroundWindow = nativeApi.GetForegroundWindow();
        // A zero handle means there is no foreground window, which is reported as unresolved
        // rather than excluded.
        if (foregroundWindow == 0)
            return UnknownForeground();

        // The shell and desktop windows resolve to "no application" rather than "unknown", so
        // callers can tell them apart from failed lookups.
        if (foregroundWindow == nativeApi.GetShellWindow())
            return ExcludedForeground();

        if (foregroundWindow == nativeApi.GetDesktopWindow())
            return ExcludedForeground();

        // A failed lookup or process ID 0 leaves the owner unknown.
        if (!nativeApi.TryGetWindowProcessId(foregroundWindow, out var processId) ||
            processId == 0)
            return UnknownForeground();

        // When this application's own window is in the foreground, the result is reported as
        // unresolved rather than as an identified app.
        if (processId == nativeApi.GetCurrentProcessId())
            return UnknownForeground();

        // A process that exists but cannot be opened, for example because access is denied, counts
        // as resolved but unidentified.
        if (!nativeApi.TryOpenProcess(processId, out var process))
            return ExcludedForeground();

        return TryCreateIdentity(process, out var identity)
            ? new ForegroundApplicationResolution(
                ForegroundApplicationResolutionKind.Identified,
                identity)
            : ExcludedForeground();
    }

    public IReadOnlyList<ApplicationCandidate> GetRunningApplications()
    {
        // The set collapses the many windows of one process into a single ID before any process is
        // opened.
        var processIds = new HashSet<uint>();
        foreach (var trackedWindow in nativeApi.EnumerateWindows())
        {
            if (trackedWindow == nativeApi.GetShellWindow() ||
                trackedWindow == nativeApi.GetDesktopWindow())
            {
                continue;
            }

            // Exceptions outside IsRecoverableProcessGatheringFailure's list propagate and abort
            // the whole listing.
            try
            {
                if (!nativeApi.IsValidWindow(trackedWindow) ||
                    !nativeApi.TryGetWindowProcessId(
                        trackedWindow,
                        out var processId) ||
                    processId == 0 ||
                    processId == nativeApi.GetCurrentProcessId())
                    continue;

                processIds.Add(processId);
            }
            catch (Exception exception) when (IsRecoverableProcessGatheringFailure(exception))
            {
            }
        }

        // Entries are keyed by GetDuplicateKey, compared case-insensitively, so two processes of
        // the same app yield one candidate.
        var latestEntries = new Dictionary<string, ApplicationCandidate>(
            StringComparer.OrdinalIgnoreCase);
        // IDs are visited in ascending order and a later candidate replaces an earlier one only
        // when its name compares strictly lower. With "Editor" and "editor", case-insensitive
        // comparison ties and ordinal order puts 'E' (0x45) before 'e' (0x65), so "Editor" wins;
        // fully equal names keep the lowest process ID.
        foreach (var processId in processIds.OrderBy(pid => pid))
        {
            try
            {
                if (!nativeApi.TryOpenProcess(processId, out var process) ||
                    !TryCreateIdentity(process, out var identity))
                    continue;

                var candidate = new ApplicationCandidate(
                    identity,
                    ResolveDisplayName(identity, process));
                var key = GetDuplicateKey(identity);
                if (!latestEntries.TryGetValue(key, out var previous) ||
                    CompareDisplayNames(candidate.DisplayName, previous.DisplayName) < 0)
                {
                    latestEntries[key] = candidate;
                }
            }
            catch (Exception exception) when (IsRecoverableProcessGatheringFailure(exception))
            {
            }
        }

        // The final order is by display name, then executable name, then path, all
        // case-insensitive, so the output does not depend on process ID order.
        return latestEntries.Values
            .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Identity.ExecutableName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Identity.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<ApplicationCandidate> GetWindowPlacementRepairCandidates()
    {
        // The gathering works like GetRunningApplications, except that the shell and desktop
        // checks also run inside the try.
        var processIds = new HashSet<uint>();
        foreach (var trackedWindow in nativeApi.EnumerateWindows())
        {
            try
            {
                if (trackedWindow == nativeApi.GetShellWindow() ||
                    trackedWindow == nativeApi.GetDesktopWindow() ||
                    !nativeApi.IsValidWindow(trackedWindow))
                {
                    continue;
                }

                if (!nativeApi.TryGetWindowProcessId(
                        trackedWindow,
                        out var processId) ||
                    processId == 0 ||
                    processId == nativeApi.GetCurrentProcessId())
                {
                    continue;
                }

                processIds.Add(processId);
            }
            catch (Exception exception) when (IsRecoverableProcessGatheringFailure(exception))
            {
            }
        }

        var candidates = new List<ApplicationCandidate>();
        // There is no deduplication here, so two processes of the same app produce two candidates.
        foreach (var processId in processIds.OrderBy(processId => processId))
        {
            try
            {
                // A process is kept only when it opens, yields an identity, has a WindowsApps
                // path, has a non-empty normalized AUMID and is not a shared window host.
                if (!nativeApi.TryOpenProcess(processId, out var process) ||
                    !TryCreateIdentity(process, out var identity) ||
                    !WindowPlacementIdentity.IsLegacyWindowsAppsPath(
                        identity.ExecutablePath) ||
                    WindowPlacementIdentity.NormalizeAumid(
                        identity.ApplicationUserModelId).Length == 0 ||
                    ApplicationAutomationMatcher.IsSharedWindowHost(
                        identity.ExecutablePath))
                {
                    continue;
                }

                candidates.Add(new ApplicationCandidate(
                    identity,
                    ResolveDisplayName(identity, process)));
            }
            catch (Exception exception) when (IsRecoverableProcessGatheringFailure(exception))
            {
            }
        }

        return candidates;
    }

    public ApplicationCandidate? DescribeExecutable(string executablePath)
    {
        // An empty normalized path or a file that cannot be opened returns null instead of
        // throwing.
        var normalizedPath = ApplicationAutomationMatcher.NormalizeExecutablePath(executablePath);
        if (normalizedPath.Length == 0 ||
            !nativeApi.TryOpenExecutable(normalizedPath, out var executable))
            return null;

        var name = ApplicationAutomationMatcher.NormalizeExecutableName(normalizedPath);
        if (name.Length == 0)
            return null;

        // With no process to ask, the third identity field comes from a string-table entry instead
        // of an AUMID.
        var identity = new ApplicationIdentity(
            name,
            normalizedPath,
            LocalizedText.StringTable.GetString21());
        return new ApplicationCandidate(
            identity,
            ResolveDisplayName(identity, executable!));
    }

    private static bool TryCreateIdentity(
        ProcessAppInfo process,
        out ApplicationIdentity? identity)
    {
        var normalizedPath = ApplicationAutomationMatcher.NormalizeExecutablePath(
            process.GetExecutablePath());
        // When the executable path is empty, the image name gets ".exe" appended before
        // normalizing, so "notepad" becomes "notepad.exe"; a blank image name is passed as null.
        var name = normalizedPath.Length > 0
            ? ApplicationAutomationMatcher.NormalizeExecutableName(normalizedPath)
            : ApplicationAutomationMatcher.NormalizeExecutableName(
                string.IsNullOrWhiteSpace(process.GetImageName())
                    ? null
                    : process.GetImageName() + ".exe");
        // Without a usable name no identity is produced, and every caller then skips or excludes
        // the process.
        if (name.Length == 0)
        {
            identity = null;
            return false;
        }

        identity = new ApplicationIdentity(
            name,
            normalizedPath,
            WindowPlacementApplicationIdentity.NormalizeAumid(
                process.GetApplicationUserModelId()));
        return true;
    }

    /// <summary>
    /// The display name falls back from the process display name, to its description, to the
    /// executable name, so it is never null.
    /// </summary>
    private static string ResolveDisplayName(
        ApplicationIdentity identity,
        ProcessAppInfo process) =>
        SelectDisplayName(process.GetDisplayName(), process.GetDescriptionName()) ??
        identity.ExecutableName;

    private static string ResolveDisplayName(
        ApplicationIdentity identity,
        ExecutableAppInfo executable) =>
        SelectDisplayName(executable.GetDisplayName(), executable.GetDescriptionName()) ??
        identity.ExecutableName;

    /// <summary>
    /// Whitespace-only values are skipped and the chosen value is returned trimmed.
    /// </summary>
    private static string? SelectDisplayName(string? displayName, string? descriptionName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
            return displayName.Trim();

        if (!string.IsNullOrWhiteSpace(descriptionName))
            return descriptionName.Trim();

        return null;
    }

    /// <summary>
    /// The key prefers the AUMID, then the full path, then the bare name. The prefixes keep the
    /// three kinds apart, so an AUMID that equals some path text still gets its own key.
    /// </summary>
    private static string GetDuplicateKey(ApplicationIdentity identity)
    {
        if (identity.ApplicationUserModelId.Length > 0)
            return "apps:" + identity.ApplicationUserModelId;

        return identity.ExecutablePath.Length > 0
            ? "exe:" + identity.ExecutablePath
            : "exe-name:" + identity.ExecutableName;
    }

    private static int CompareDisplayNames(string left, string right)
    {
        // A case-insensitive tie falls back to ordinal comparison, which gives distinct strings a
        // fixed order for the replacement rule above.
        var fold = StringComparer.OrdinalIgnoreCase.Compare(left, right);
        return fold != 0 ? fold : StringComparer.Ordinal.Compare(left, right);
    }

    /// <summary>
    /// This kind means the foreground owner could not be determined.
    /// </summary>
    private static ForegroundApplicationResolution UnknownForeground() =>
        new(ForegroundApplicationResolutionKind.Unresolved, null);

    /// <summary>
    /// This kind means a window was found but maps to no application identity.
    /// </summary>
    private static ForegroundApplicationResolution ExcludedForeground() =>
        new(ForegroundApplicationResolutionKind.ResolvedUnidentified, null);

    /// <summary>
    /// Only these exception types are absorbed by the gathering loops, and any other exception
    /// escapes to the caller.
    /// </summary>
    private static bool IsRecoverableProcessGatheringFailure(Exception exception) =>
        exception is ArgumentException or
            InvalidOperationException or
            System.ComponentModel.Win32Exception or
            UnauthorizedAccessException or
            IOException or
            NotSupportedException or
            System.Security.SecurityException;
}
