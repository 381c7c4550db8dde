/*
 * Builds and checks the text key that ties gamma state to a display mode, in the form
 * SDR|widthxheight@refreshmHz|connector. SoftwareGammaStateContext carries that key beside the
 * route identifiers, and SoftwareGammaPendingIntent pairs a requested factor with its target ramp.
 */
using System;

namespace PrideRen.Core.Models;

public sealed record SoftwareGammaStateContext(
    string StableId,
    string DisplayPath,
    string RouteKey,
    string SourceAdapterKey,
    uint SourceId,
    string TargetAdapterKey,
    uint TargetId,
    string ModeContext);

public static class SoftwareGammaModeContext
{
    public static string Create(int width, int height, double refreshRateHertz, ConnectorTechnology connector)
    {
        if (width <= 0 || height <= 0 || !double.IsFinite(refreshRateHertz) || refreshRateHertz <= 0
            || connector == ConnectorTechnology.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Le contexte du mode SDR est incomplet.");
        }

        // Refresh is kept in whole millihertz, so 1920, 1080 and 59.94 give
        // "SDR|1920x1080@59940mHz|" followed by the connector name; an overflowing value throws
        // from checked.
        var refresh = checked((long)Math.Round(refreshRateHertz * 1000.0, MidpointRounding.AwayFromZero));
        return $"SDR|{width}x{height}@{refresh}mHz|{connector}";
    }

    public static bool IsValid(string? context)
    {
        if (string.IsNullOrWhiteSpace(context))
        {
            return false;
        }

        var parts = context.Split('|');
        // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that name no
        // member.
        if (parts.Length != 3 || parts[0] != "SDR" ||
            !Enum.TryParse(parts[2], out ConnectorTechnology connector)
            || connector == ConnectorTechnology.Unknown
            || !Enum.IsDefined(typeof(ConnectorTechnology), connector))
        {
            return false;
        }

        var modeParts = parts[1].Split('@');
        // The trailing "mHz" is cut off before the refresh is parsed, and zero or negative values
        // are rejected.
        if (modeParts.Length != 2 || !modeParts[1].EndsWith("mHz", StringComparison.Ordinal)
            || !long.TryParse(modeParts[1][..^3], out var refresh) || refresh <= 0)
        {
            return false;
        }

        var size = modeParts[0].Split('x');
        return size.Length == 2 && int.TryParse(size[0], out var width) && width > 0
            && int.TryParse(size[1], out var height) && height > 0;
    }
}

public sealed record SoftwareGammaPendingIntent(
    double Factor,
    SoftwareGammaRamp TargetRamp);
