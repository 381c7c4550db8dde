/*
 * Maps monitor feature codes to a support flag, a sort index and a translated label. The fixed
 * array of supported codes drives both IsSupportedCode and GetCodeIndex, so its order sets the
 * index. Labels cover more codes than the array does.
 */
namespace App.Desktop;

internal static class VcpCodeLookup
{
    public static bool IsSupportedCode(byte code)
        => Array.IndexOf(SupportedCodes, code) >= 0;

    /// <summary>
    /// A null code never matches; only 98 does.
    /// </summary>
    public static bool IsVolumeCode(byte? code)
        => code is 98;

    public static int GetCodeIndex(byte code)
    {
        var index = Array.IndexOf(SupportedCodes, code);
        if (index < 0)
        {
            // Unsupported codes sort after every supported one, in order of their own value. Code
            // 24 gives 3 + 24 = 27, while supported 98 gives 2.
            return SupportedCodes.Length + code;
        }

        return index;
    }

    public static string GetCodeLabel(byte code, string? fallback)
    {
        var label = code switch
        {
            16 => Localizer.Translate(Resources.UiStrings.bH()),
            18 => Localizer.Translate(Resources.UiStrings.bh()),
            22 => Localizer.Translate(Resources.UiStrings.bI()),
            24 => Localizer.Translate(Resources.UiStrings.bi()),
            26 => Localizer.Translate(Resources.UiStrings.bJ()),
            98 => Localizer.Translate(Resources.UiStrings.bj()),
            108 => Localizer.Translate(Resources.UiStrings.bK()),
            110 => Localizer.Translate(Resources.UiStrings.bk()),
            112 => Localizer.Translate(Resources.UiStrings.bL()),
            135 => Localizer.Translate(Resources.UiStrings.bl()),
            _ => fallback ?? Localizer.Translate(Resources.UiStrings.bM()),
        };

        return label;
    }

    /// <summary>
    /// GetCodeIndex reports positions in this array. Adding a code here shifts the index of every
    /// unsupported code by one.
    /// </summary>
    private static readonly byte[] SupportedCodes = [16, 18, 98];
}
