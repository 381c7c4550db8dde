/*
 * Orders VCP codes so that a short preferred list comes first, and maps known codes to localized
 * names with a fallback for the rest.
 */
namespace Adapters;

/// <summary>常用 VCP 代码的排序与本地化名称。</summary>
internal static class CodeLabels
{
    /// <summary>
    /// Array position gives sort order, so changing the order here reorders the preferred items.
    /// </summary>
    private static readonly byte[] preferredCodes = { 0x10, 0x12, 0x62 };

    /// <summary>判断代码是否属于优先显示的常用项目。</summary>
    public static bool IsKnownCode(byte code)
        => Array.IndexOf(preferredCodes, code) >= 0;

    /// <summary>判断代码是否为音量项目。</summary>
    public static bool IsSpecialCode(byte? code)
        => code == 0x62;

    /// <summary>返回排序位置：常用项目在前，其余按代码排在其后。</summary>
    public static int IndexOfCode(byte code)
    {
        var index = Array.IndexOf(preferredCodes, code);
        if (index < 0)
        {
            // Non-preferred codes are shifted past the preferred slots, e.g. 0x16 (22) gives 3 +
            // 22 = 25, while preferred codes give 0 to 2, so preferred items always sort first and
            // the rest keep code order.
            return preferredCodes.Length + code;
        }

        return index;
    }

    /// <summary>返回已知项目的本地语言名，未知项目使用给定名称或通用名称。</summary>
    public static string LocalizedLabel(byte code, string? fallback)
        => code switch
        {
            0x10 => Localizer.Translate("Vcp.Brightness"),
            0x12 => Localizer.Translate("Vcp.Contrast"),
            0x16 => Localizer.Translate("Vcp.RedGain"),
            0x18 => Localizer.Translate("Vcp.GreenGain"),
            0x1A => Localizer.Translate("Vcp.BlueGain"),
            0x62 => Localizer.Translate("Vcp.Volume"),
            0x6C => Localizer.Translate("Vcp.RedBlackLevel"),
            0x6E => Localizer.Translate("Vcp.GreenBlackLevel"),
            0x70 => Localizer.Translate("Vcp.BlueBlackLevel"),
            0x87 => Localizer.Translate("Vcp.Sharpness"),
            _ => fallback ?? Localizer.Translate("Vcp.Unknown"),
        };
}
