/*
 * Maps hotkey gestures stored in the app settings onto system-wide Win32 hotkeys owned by a WPF
 * window, and turns the WM_HOTKEY messages that come back into brightness, window-toggle and
 * preset actions. Once the window has a native handle, Attach hooks its window procedure and
 * registers bindings. BuildBindings turns settings into RegisteredHotkey records, Register parses
 * and registers each one, and hotkeysById is the lookup WndProc uses to route an incoming id to
 * Dispatch. registeredIds and hotkeysById are rebuilt together by ReapplyHotkeys and emptied by
 * Dispose.
 */
using System.Linq;

namespace Adapters
{
    internal sealed class FlyoutController : System.IDisposable
    {
        private const int WmHotkey = 0x0312;
        private const int BrightnessUpHotkeyId = 0xB001;
        private const int BrightnessDownHotkeyId = 0xB002;
        private const int ToggleWindowHotkeyId = 0xB003;
        /// <summary>
        /// Preset hotkeys are numbered upward from this id, one per bound preset.
        /// </summary>
        private const int FirstPresetHotkeyId = 0xB100;
        /// <summary>
        /// Ids that RegisterHotKey accepted, kept so they can be unregistered later; hotkeysById
        /// holds only these same ids.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> registeredIds = new();
        private readonly System.Collections.Generic.Dictionary<int, RegisteredHotkey> hotkeysById = new();
        private readonly PrideRen.Core.Models.AppSettings settings;
        private readonly System.Func<int, System.Threading.Tasks.Task> adjustBrightness;
        private readonly System.Action toggleWindow;
        private readonly System.Func<System.Guid, System.Threading.Tasks.Task> applyPreset;
        private System.Windows.Interop.HwndSource? source;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(System.IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(System.IntPtr hWnd, int id);

        public FlyoutController(System.Windows.Window window, PrideRen.Core.Models.AppSettings settings, System.Func<int, System.Threading.Tasks.Task> adjustBrightness, System.Action toggleWindow, System.Func<System.Guid, System.Threading.Tasks.Task> applyPreset)
        {
            this.settings = settings;
            this.adjustBrightness = adjustBrightness;
            this.toggleWindow = toggleWindow;
            this.applyPreset = applyPreset;
            // A window that is already shown has an HwndSource; otherwise registration waits for
            // SourceInitialized, because RegisterHotKey needs a native handle.
            if (System.Windows.PresentationSource.FromVisual(window) is System.Windows.Interop.HwndSource existing)
            {
                Attach(existing);
            }
            else
            {
                window.SourceInitialized += (_, __) => Attach(
                    (System.Windows.Interop.HwndSource)System.Windows.PresentationSource.FromVisual(window));
            }
        }

        private void Attach(System.Windows.Interop.HwndSource hwndSource)
        {
            source = hwndSource;
            // The hook is added before registering, so a press arriving right after registration
            // already reaches WndProc.
            hwndSource.AddHook(WndProc);
            ReapplyHotkeys();
        }

        public void ReapplyHotkeys()
        {
            if (source == null)
                return;

            // Everything from the previous pass is unregistered first, so a gesture that was
            // removed or changed in the settings stops firing and its id can be reused.
            foreach (var id in registeredIds)
                UnregisterHotKey(source.Handle, id);
            registeredIds.Clear();
            hotkeysById.Clear();

            foreach (var hotkey in BuildBindings(settings))
            {
                // A gesture that fails to parse, or that RegisterHotKey rejects because another
                // program already owns it, is skipped without error and never reaches hotkeysById.
                if (Register(hotkey.id, hotkey.gesture))
                    hotkeysById[hotkey.id] = hotkey;
            }
        }

        internal static System.Collections.Generic.IReadOnlyList<RegisteredHotkey> BuildBindings(PrideRen.Core.Models.AppSettings settings)
        {
            var bindings = new System.Collections.Generic.List<RegisteredHotkey>();

            // 45057 is the same value as BrightnessUpHotkeyId, and the next two literals match
            // BrightnessDownHotkeyId and ToggleWindowHotkeyId. Brightness bindings count only when
            // HasExactAllConnectedTarget accepts them, while the toggle binding uses no predicate.
            AddBinding<PrideRen.Core.Models.BrightnessUpHotkeyAction>(45057, static binding => PrideRen.Core.Models.HotkeyBindingSettings.HasExactAllConnectedTarget(binding), settings, bindings);
            AddBinding<PrideRen.Core.Models.BrightnessDownHotkeyAction>(45058, static binding => PrideRen.Core.Models.HotkeyBindingSettings.HasExactAllConnectedTarget(binding), settings, bindings);
            AddBinding<PrideRen.Core.Models.ToggleWindowHotkeyAction>(45059, null, settings, bindings);

            // Same value as FirstPresetHotkeyId. The counter advances only for presets that have a
            // binding: with presets ordered A (bound), B (unbound), C (bound), A gets 45312 and C
            // gets 45313.
            var nextId = 45312;
            foreach (var preset in (settings.Presets ?? new System.Collections.Generic.List<PrideRen.Core.Models.Preset>()).OrderBy(static p => p.Order))
            {
                var binding = PrideRen.Core.Models.HotkeyBindingSettings.FindHotkeyBinding<PrideRen.Core.Models.ApplyPresetHotkeyAction>(settings, b => ((PrideRen.Core.Models.ApplyPresetHotkeyAction)b.Action).PresetId == preset.Id);
                if (binding != null)
                    bindings.Add(new RegisteredHotkey(nextId++, binding.Gesture, preset.Id, binding.Action));
            }

            return bindings;
        }

        private bool Register(int id, string gesture)
        {
            if (source == null || !HotkeyText.TryParseGesture(gesture, out var modifiers, out var key))
                return false;

            // WPF's ModifierKeys values for Alt, Control, Shift and Windows equal the Win32 MOD_
            // flags, so the modifiers pass straight through, but the key has to be converted to a
            // virtual-key code.
            var virtualKey = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
            if (!RegisterHotKey(source.Handle, id, (uint)modifiers, virtualKey))
                return false;

            registeredIds.Add(id);
            return true;
        }

        private System.IntPtr WndProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            // Other messages fall through untouched, leaving handled false for the rest of the
            // window procedure.
            if (msg != WmHotkey)
                return System.IntPtr.Zero;

            var id = wParam.ToInt32();
            // Ids missing from the map, such as ones whose registration failed, stay unhandled.
            if (hotkeysById.TryGetValue(id, out var hotkey))
            {
                Dispatch(hotkey, settings, adjustBrightness, toggleWindow, applyPreset);
                handled = true;
            }

            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Static, with its dependencies passed in, so routing can run without a window. The
        /// returned tasks are not awaited, so the message hook returns at once.
        /// </summary>
        internal static void Dispatch(
            RegisteredHotkey hotkey,
            PrideRen.Core.Models.AppSettings settings,
            System.Func<int, System.Threading.Tasks.Task> adjustBrightness,
            System.Action toggleWindow,
            System.Func<System.Guid, System.Threading.Tasks.Task> applyPreset)
        {
            var action = hotkey.action;
            if (action is PrideRen.Core.Models.BrightnessUpHotkeyAction)
            {
                adjustBrightness(GetBrightnessStep(settings, true));
                return;
            }

            if (action is PrideRen.Core.Models.BrightnessDownHotkeyAction)
            {
                adjustBrightness(GetBrightnessStep(settings, false));
                return;
            }

            if (action is PrideRen.Core.Models.ToggleWindowHotkeyAction)
            {
                toggleWindow();
                return;
            }

            if (action is PrideRen.Core.Models.ApplyPresetHotkeyAction)
            {
                var presetId = hotkey.presetId;
                // A preset action that carries no preset id does nothing.
                if (presetId.HasValue)
                {
                    var id = presetId.GetValueOrDefault();
                    applyPreset(id);
                }
            }
        }

        internal static int GetBrightnessStep(PrideRen.Core.Models.AppSettings settings, bool up)
        {
            // The same magnitude is used in both directions: a step of 10 gives +10 for up and -10
            // for down.
            return up ? settings.HotkeyBrightnessStep : -settings.HotkeyBrightnessStep;
        }

        public void Dispose()
        {
            if (source == null)
                return;

            foreach (var id in registeredIds)
                UnregisterHotKey(source.Handle, id);
            registeredIds.Clear();
            hotkeysById.Clear();
            source.RemoveHook(WndProc);
        }

        /// <summary>
        /// Adds at most one binding for the action type, using whatever FindHotkeyBinding returns
        /// under the optional predicate, and gives it no preset id.
        /// </summary>
        private static void AddBinding<TAction>(
            int id,
            System.Func<PrideRen.Core.Models.HotkeyBinding, bool>? predicate,
            PrideRen.Core.Models.AppSettings settings,
            System.Collections.Generic.List<RegisteredHotkey> bindings)
            where TAction : PrideRen.Core.Models.HotkeyAction
        {
            var binding = PrideRen.Core.Models.HotkeyBindingSettings.FindHotkeyBinding<TAction>(settings, predicate);
            if (binding != null)
                bindings.Add(new RegisteredHotkey(id, binding.Gesture, null, binding.Action));
        }
    }
}
