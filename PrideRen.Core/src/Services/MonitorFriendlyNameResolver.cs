/*
 * Picks a display name for a monitor. It prefers the EDID name, then the physical description,
 * then manufacturer and product code, then the device name, and skips blank or generic text.
 */
namespace PrideRen.Core.Services;

public static class MonitorFriendlyNameResolver
{
    public static string Choose(
        string? edidName,
        string? physicalDescription,
        string? manufacturer,
        string? productCode,
        string deviceName)
    {
        if (IsSpecific(edidName))
        {
            return edidName!.Trim();
        }

        if (IsSpecific(physicalDescription))
        {
            return physicalDescription!.Trim();
        }

        // With manufacturer null and productCode "27GL" this gives "27GL". With both null it is
        // blank and falls through to deviceName.
        string model = $"{manufacturer} {productCode}".Trim();
        if (!string.IsNullOrWhiteSpace(model))
        {
            return model;
        }

        return deviceName;
    }

    public static bool IsSpecific(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The match is a case-insensitive substring check, so "Generic PnP Monitor" is rejected.
        string normalized = value.Trim().ToLowerInvariant();
        return
            !normalized.Contains("generic pnp") &&
            !normalized.Contains("default monitor") &&
            !normalized.Contains("standard monitor") &&
            !normalized.Contains("mobile pc display") &&
            !normalized.Contains("mobile pc monitor") &&
            !normalized.Contains("external display");
    }
}
