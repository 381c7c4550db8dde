// Holder of the program's hidden strings: each member returns its own name as a neutral
// placeholder (with its arguments after it), never the text.
namespace PrideRen.Core.Resources;

/// <summary>
/// Every member is a parameterless property, so unlike LocalizedText nothing is appended. Each
/// value is fixed at compile time by nameof, so renaming a property changes the string it returns.
/// </summary>
internal static class Strings
{
    public static string AutomationStatusActive => nameof(AutomationStatusActive);
    public static string AutomationStatusOffline => nameof(AutomationStatusOffline);
    public static string AutomationStatusPaused => nameof(AutomationStatusPaused);
    public static string AutomationTypeConditionHeader => nameof(AutomationTypeConditionHeader);
    public static string AutomationTypeEventHeader => nameof(AutomationTypeEventHeader);
    /// <summary>
    /// The Can* names come back verbatim, for example CanScale returns "CanScale".
    /// </summary>
    public static string CanMakePrimary => nameof(CanMakePrimary);
    public static string CanRefresh => nameof(CanRefresh);
    public static string CanResolution => nameof(CanResolution);
    public static string CanScale => nameof(CanScale);
    public static string ErrorFeatureReadFailed => nameof(ErrorFeatureReadFailed);
    public static string IsMonitorPowerAssignment => nameof(IsMonitorPowerAssignment);
    /// <summary>
    /// ListAnd returns "ListAnd" and ListSeparator returns "ListSeparator", not a conjunction or a
    /// punctuation mark, so any text joined with them contains those words.
    /// </summary>
    public static string ListAnd => nameof(ListAnd);
    public static string ListSeparator => nameof(ListSeparator);
    public static string TypePickerNeedsPreset => nameof(TypePickerNeedsPreset);
    public static string TypePickerUnavailable => nameof(TypePickerUnavailable);
}
