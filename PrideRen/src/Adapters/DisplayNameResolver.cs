/*
 * Picks a monitor's shown name: a localized label for the internal display, otherwise the
 * monitor's friendly name, unless a non-blank custom name overrides both.
 */
using PrideRen.Core.Models;

namespace Adapters;

internal static class DisplayNameResolver
{
    public static string GetDisplayName(MonitorSnapshot snapshot)
    {
        return snapshot.IsInternalDisplay
            ? Localizer.Translate("Localization.DefaultName.InternalDisplay")
            : snapshot.Identity.FriendlyName;
    }

    /// <summary>
    /// A null, empty or whitespace-only custom name falls back to the snapshot-based name.
    /// </summary>
    public static string GetDisplayName(MonitorSnapshot snapshot, string? customName)
    {
        return string.IsNullOrWhiteSpace(customName)
            ? GetDisplayName(snapshot)
            : customName;
    }
}
