/*
 * Classifies an optional code as a red, green or blue channel by matching two fixed values each;
 * null matches none.
 */
namespace App.Desktop;

internal static class ChannelCodes
{
    public static bool IsRedChannel(byte? vcpCode) => vcpCode is 0x16 or 0x6C;
    public static bool IsGreenChannel(byte? vcpCode) => vcpCode is 0x18 or 0x6E;
    public static bool IsBlueChannel(byte? vcpCode) => vcpCode is 0x1A or 0x70;
}
