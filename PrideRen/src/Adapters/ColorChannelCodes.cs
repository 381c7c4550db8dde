/*
 * Reports whether a nullable byte code belongs to the red, green or blue channel; each channel
 * matches two fixed values, and null matches none.
 */
namespace Adapters;

internal static class ColorChannelCodes
{
    public static bool IsRedCode(byte? code) => code is 22 or 108;
    public static bool IsGreenCode(byte? code) => code is 24 or 110;
    public static bool IsBlueCode(byte? code) => code is 26 or 112;
}
