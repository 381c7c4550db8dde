// Holder of the program's hidden strings: each member returns its own name as a neutral
// placeholder (with its arguments after it), never the text.
namespace PrideRen.App.Views.Localization;

internal static class LocalizedText
{
    public static string MainWindowDisconnectedDisplay(string name) => $"{nameof(MainWindowDisconnectedDisplay)} {name}";
    public static string MainWindowFeatureValuePercent(uint percentage) => $"{nameof(MainWindowFeatureValuePercent)} {percentage}";
    public static string MainWindowInputVisibilityStatus(bool isShown) => $"{nameof(MainWindowInputVisibilityStatus)} {isShown}";
    public static string MainWindowShowHideButton(bool isShown) => $"{nameof(MainWindowShowHideButton)} {isShown}";
}
