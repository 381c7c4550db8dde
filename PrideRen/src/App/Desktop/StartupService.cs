/*
 * Holds a startup-enabled flag in memory only; SetEnabled just overwrites it, with no other
 * effect.
 */
using PrideRen.Core.Abstractions;

namespace App.Desktop;

internal sealed class StartupService : IStartupService
{
    public StartupService(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    public bool IsEnabled { get; private set; }

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
    }
}
