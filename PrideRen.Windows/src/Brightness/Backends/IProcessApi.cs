/*
 * Abstracts window-handle lookups and the opening of processes and executable files behind one
 * interface, which WindowsApplicationProcessProvider takes through its internal constructor.
 */
namespace Brightness.Backends;

internal interface IProcessApi
{
    uint GetCurrentProcessId();
    nint GetForegroundWindow();
    nint GetShellWindow();
    nint GetDesktopWindow();

    IReadOnlyList<nint> EnumerateWindows();
    bool IsValidWindow(nint windowHandle);
    bool TryGetWindowProcessId(nint windowHandle, out uint processId);
    bool TryOpenProcess(uint processId, out ProcessAppInfo process);
    bool TryOpenExecutable(string executablePath, out ExecutableAppInfo executable);

    /// <summary>
    /// This default implementation reports failure with an empty path, so an implementer that does
    /// not override it never supplies an executable path.
    /// </summary>
    public bool TryGetExecutablePath(uint processId, out string executablePath)
    {
        executablePath = string.Empty;
        return false;
    }
}
