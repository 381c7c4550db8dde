namespace App.Desktop;

internal static class VcpCodeLookup
{
    public static bool IsSupportedCode(byte code)
        => Array.IndexOf(SupportedCodes, code) >= 0;

    public static bool IsVolumeCode(byte? code)
        => code is 98;

    public static int GetCodeIndex(byte code)
    {
        var index = Array.IndexOf(SupportedCodes, code);
        if (index < 0)
        {
            // Unknown codes sort after all supported ones, by code value: 22 becomes 3 + 22 = 25.
            return SupportedCodes.Length + code;
        }

        return index;
    }

    public static string GetCodeLabel(byte code, string? fallback)
    {
        // Fallback applies only to codes without a case; null gets the shared label.
        var label = code switch
        {
            16 => Localizer.A(Resources.UiStrings.bH()),
            18 => Localizer.A(Resources.UiStrings.bh()),
            22 => Localizer.A(Resources.UiStrings.bI()),
            24 => Localizer.A(Resources.UiStrings.bi()),
            26 => Localizer.A(Resources.UiStrings.bJ()),
            98 => Localizer.A(Resources.UiStrings.bj()),
            108 => Localizer.A(Resources.UiStrings.bK()),
            110 => Localizer.A(Resources.UiStrings.bk()),
            112 => Localizer.A(Resources.UiStrings.bL()),
            135 => Localizer.A(Resources.UiStrings.bl()),
            _ => fallback ?? Localizer.A(Resources.UiStrings.bM()),
        };

        return label;
    }

    /// <summary>
    /// Array order sets each supported code's sort position.
    /// </summary>
    private static readonly byte[] SupportedCodes = [16, 18, 98];
}
