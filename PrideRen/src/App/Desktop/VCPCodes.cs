namespace App.Desktop;

/// <summary>
/// VCP codes the program treats by name.
/// </summary>
internal static class VCPCodes
{
    /// <summary>Luminance: brightness has its own row and can never be switched off.</summary>
    public const byte Brightness = 0x10;
}

/// <summary>
/// How VCP and input codes are written in the settings.
/// </summary>
internal static class AppLimitsUi
{
    /// <summary>A VCP code as two hex digits: 0x10 shows as "0x10".</summary>
    public static string FormatHexCode(byte code) => $"0x{code:X2}";

    /// <summary>An 8-bit input code, the same way: 15 shows as "0x0F".</summary>
    public static string FormatHex8Code(byte code) => FormatHexCode(code);
}
