using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Services;

namespace App.Desktop;

/// <summary>
/// Starts an application that a preset's window placement needs and finds not running: the
/// executable is started through the shell, in its own folder.
/// </summary>
internal sealed class ApplicationLauncherAdapter(Func<ProcessStartInfo, Process?>? start, ILocalLog? log) : IApplicationLauncher
{
    public ApplicationLaunchResult TryLaunch(string normalizedExecutablePath)
    {
        try
        {
            using var process = (start ?? Process.Start)(new ProcessStartInfo(normalizedExecutablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(normalizedExecutablePath) ?? string.Empty,
            });
            return new ApplicationLaunchResult(process is not null, normalizedExecutablePath);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            log?.Error(nameof(ApplicationLauncherAdapter), normalizedExecutablePath, exception);
            return new ApplicationLaunchResult(false, exception.Message, exception);
        }
    }
}
