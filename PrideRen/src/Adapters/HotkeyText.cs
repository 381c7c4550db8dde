/*
 * Converts hotkey gestures between WPF key values, the compact text stored in settings and the
 * label shown to users. TryParseGesture is the single parser that both ToDisplayText and hotkey
 * registration rely on.
 */
namespace Adapters
{
    internal static class HotkeyText
    {
        public static bool IsFunctionKey(System.Windows.Input.Key key)
        {
            // Key.System is included because WPF reports it in place of the real key while Alt is
            // held.
            return key is
                System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin or
                System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift or
                System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl or
                System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt or
                System.Windows.Input.Key.System;
        }

        public static string ToStorageText(System.Windows.Input.ModifierKeys modifiers, System.Windows.Input.Key key)
        {
            // Stored as the two enum integers joined by a bar. For example, Ctrl+Shift is 2|4 = 6,
            // so the text starts with "6|".
            return $"{(int)modifiers}|{(int)key}";
        }

        public static bool TryParseGesture(string? text, out System.Windows.Input.ModifierKeys modifiers, out System.Windows.Input.Key key)
        {
            modifiers = System.Windows.Input.ModifierKeys.None;
            key = System.Windows.Input.Key.None;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var parts = text.Split('|');
            // Anything other than exactly two integer parts is rejected, and the integers are cast
            // without checking that they name defined enum values.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var modifierValue) || !int.TryParse(parts[1], out var keyValue))
                return false;

            modifiers = (System.Windows.Input.ModifierKeys)modifierValue;
            key = (System.Windows.Input.Key)keyValue;
            // A gesture needs both a modifier and a key, so a bare key such as "0|..." parses as
            // invalid, although the out values still hold what was read.
            return modifiers != System.Windows.Input.ModifierKeys.None && key != System.Windows.Input.Key.None;
        }

        public static string ToDisplayText(string? text)
        {
            if (!TryParseGesture(text, out var modifiers, out var key))
                return Localizer.Translate("HotkeyNone");

            var parts = new System.Collections.Generic.List<string>(4);
            // Labels always follow the order Ctrl, Alt, Shift, Win, whatever the flag values.
            if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) parts.Add("Shift");
            if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)) parts.Add("Win");
            parts.Add(key.ToString());
            return string.Join(" + ", parts);
        }
    }
}
