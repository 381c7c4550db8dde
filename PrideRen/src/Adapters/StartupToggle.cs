/*
 * Keeps the startup flag in memory only; SetEnabled just overwrites IsEnabled, which starts at the
 * constructor's value.
 */
using PrideRen.Core.Abstractions;

namespace Adapters
{
    internal sealed class StartupToggle : IStartupService
    {
        public StartupToggle(bool enabled)
        {
            IsEnabled = enabled;
        }

        public bool IsEnabled { get; private set; }

        public void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }
    }
}
