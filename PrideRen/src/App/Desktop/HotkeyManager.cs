/*
 * Registers the gestures configured in the shared settings as system-wide hotkeys on the main
 * window's handle, and turns each WM_HOTKEY message into a call to one of the callbacks given at
 * construction. The handle may not exist yet, so the constructor hooks SourceInitialized and also
 * tries at once; whichever path first finds an HwndSource adds the message hook and runs
 * RegisterAll. RegisterAll rebuilds the id list from settings through BuildRegistrations. WndProc
 * looks up each incoming id among the accepted registrations, and Dispatch then picks the callback
 * by action type. Dispose unregisters the accepted ids and removes the hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Adapters;
using PrideRen.Core.Models;

namespace App.Desktop;

/// <summary>
/// 全局热键服务包装器。通过 HwndSource hook 接收 WM_HOTKEY。
/// </summary>
internal sealed class HotkeyManager : IDisposable
{
    /// <summary>
    /// WM_HOTKEY; its wParam carries the id passed to RegisterHotKey, which is how WndProc finds
    /// the binding.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const int BrightnessUpHotkeyId = 0xB001;
    private const int BrightnessDownHotkeyId = 0xB002;
    private const int ToggleWindowHotkeyId = 0xB003;
    private const int ToggleFocusHotkeyId = 0xB004;
    private const int ToggleKvmHotkeyId = 0xB005;
    /// <summary>
    /// Preset hotkeys get consecutive ids counting up from here, one per preset that has a binding,
    /// so they stay above the fixed ids.
    /// </summary>
    private const int FirstPresetHotkeyId = 0xB100;

    private readonly Window _window;
    private readonly PrideRen.Core.Models.AppSettings _settings;
    private readonly Func<int, Task> _adjustBrightness;
    private readonly Action _toggleVisibility;
    private readonly Func<Guid, Task> _applyPreset;

    /// <summary>
    /// Set once the hook is attached; while it is null, RegisterAll and TryRegister do nothing.
    /// </summary>
    private HwndSource? _hwndSource;
    /// <summary>
    /// Kept so the same delegate can be unsubscribed; nulled afterwards so DetachSourceInitialized
    /// acts only once.
    /// </summary>
    private EventHandler? _sourceInitializedHandler;
    private bool _disposed;

    /// <summary>
    /// Ids the OS accepted, which are exactly the ones Dispose and RegisterAll unregister.
    /// </summary>
    private readonly HashSet<int> _registeredRuntimeIds = [];
    /// <summary>
    /// Holds only successful registrations, so WndProc ignores ids whose registration failed.
    /// </summary>
    private readonly Dictionary<int, HotkeyRegistration> _idMap = [];
    /// <summary>
    /// RegisterAll fills this only with gestures that parse but could not be registered; it is
    /// case-insensitive and exposed as DeferredGestures.
    /// </summary>
    private readonly HashSet<string> _registeredGestures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<Task>? _toggleFocus;
    private readonly Func<Task>? _toggleKvm;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// 初始化全局快捷键服务。
    /// </summary>
    /// <param name="window">
    /// 热键所挂载的主窗口。
    /// 构造时会监听 <see cref="Window.SourceInitialized"/>；
    /// 如果窗口此时已经完成句柄初始化，也会立即挂上 HwndSource Hook。
    /// </param>
    /// <param name="settings">
    /// 共享应用设置，热键配置和亮度步长从中读取。
    /// </param>
    /// <param name="adjustBrightness">
    /// 亮度快捷键回调。整数表示亮度变化量，正负号保留并直接传给回调。
    /// </param>
    /// <param name="toggleVisibility">主窗口显示/隐藏切换回调。</param>
    /// <param name="applyPreset">预设快捷键回调，参数为预设 Guid。</param>
    public HotkeyManager(
        Window window,
        PrideRen.Core.Models.AppSettings settings,
        Func<int, Task> adjustBrightness,
        Action toggleVisibility,
        Func<Guid, Task> applyPreset,
        Func<Task>? toggleFocus = null,
        Func<Task>? toggleKvm = null)
    {
        _window = window;
        _settings = settings;
        _adjustBrightness = adjustBrightness;
        _toggleVisibility = toggleVisibility;
        _applyPreset = applyPreset;
        _toggleFocus = toggleFocus;
        _toggleKvm = toggleKvm;

        // Stored in a field so the same delegate instance can later be removed from the event.
        _sourceInitializedHandler = OnSourceInitialized;
        window.SourceInitialized += _sourceInitializedHandler;
        // Handles a window whose handle already exists; otherwise OnSourceInitialized attaches
        // later.
        AttachHwndSourceIfReady();
    }

    /// <summary>
    /// 强制以当前 AppSettings 中的热键配置重新注册一次。
    /// </summary>
    public void RegisterAll()
    {
        if (_disposed || _hwndSource is null)
        {
            return;
        }

        // 先全部反注册，再重新注册，避免产生孤儿热键。
        foreach (var id in _registeredRuntimeIds)
        {
            UnregisterHotKey(_hwndSource.Handle, id);
        }
        _registeredRuntimeIds.Clear();

        // Cleared together with the OS registrations so no stale id can still reach Dispatch.
        _idMap.Clear();
        _registeredGestures.Clear();

        var bindings = BuildRegistrations(_settings);
        foreach (var binding in bindings)
        {
            // On success the id becomes routable through WndProc.
            if (TryRegister(binding.Id, binding.Gesture))
            {
                _idMap[binding.Id] = binding;
                continue;
            }

            // A failed gesture that still parses means RegisterHotKey returned false, so it is
            // recorded; blank or unparsable gestures are dropped silently.
            if (!string.IsNullOrWhiteSpace(binding.Gesture) &&
                HotkeyText.TryParseGesture(binding.Gesture, out _, out _))
            {
                _registeredGestures.Add(binding.Gesture);
            }
        }
    }

    /// <summary>
    /// True once the hook is attached, after which RegisterAll can register.
    /// </summary>
    internal bool IsListening => _hwndSource is not null;

    internal IReadOnlyCollection<string> DeferredGestures => _registeredGestures;

    /// <summary>
    /// Collects the bindings in a fixed order: first the five single-action hotkeys with their
    /// constant ids, then the presets sorted by Order with ids counting up from
    /// FirstPresetHotkeyId. An action with no matching binding is skipped and uses no id.
    /// </summary>
    internal static IReadOnlyList<HotkeyRegistration> BuildRegistrations(PrideRen.Core.Models.AppSettings settings)
    {
        var bindings = new List<HotkeyRegistration>();

        // Brightness bindings count only when HasExactAllConnectedTarget accepts them.
        AddBinding<BrightnessUpHotkeyAction>(
            id: BrightnessUpHotkeyId,
            predicate: static binding => PrideRen.Core.Models.HotkeyBindingSettings.HasExactAllConnectedTarget(binding));
        AddBinding<BrightnessDownHotkeyAction>(
            id: BrightnessDownHotkeyId,
            predicate: static binding => PrideRen.Core.Models.HotkeyBindingSettings.HasExactAllConnectedTarget(binding));
        AddBinding<ToggleWindowHotkeyAction>(id: ToggleWindowHotkeyId);
        AddBinding<ToggleFocusHotkeyAction>(id: ToggleFocusHotkeyId);
        AddBinding<ToggleKvmHotkeyAction>(id: ToggleKvmHotkeyId);

        var runtimeId = FirstPresetHotkeyId;
        // Example: if presets with Order 1, 2 and 3 exist and only the first and third have
        // bindings, they get FirstPresetHotkeyId and FirstPresetHotkeyId + 1. The id therefore
        // follows the preset's position among bound presets. A null Presets list is treated as
        // empty.
        foreach (var preset in (settings.Presets ?? new List<Preset>()).OrderBy(static p => p.Order))
        {
            var presetBinding = PrideRen.Core.Models.HotkeyBindingSettings.FindHotkeyBinding<ApplyPresetHotkeyAction>(
                settings,
                binding => ((ApplyPresetHotkeyAction)binding.Action).PresetId == preset.Id);
            if (presetBinding is null)
            {
                continue;
            }

            bindings.Add(new HotkeyRegistration(runtimeId++, presetBinding.Gesture, preset.Id, presetBinding.Action));
        }

        return bindings;

        // Adds at most one registration per action type, with no preset id.
        void AddBinding<TAction>(int id, Func<HotkeyBinding, bool>? predicate = null)
            where TAction : HotkeyAction
        {
            var match = PrideRen.Core.Models.HotkeyBindingSettings.FindHotkeyBinding<TAction>(settings, predicate);
            if (match is null)
            {
                return;
            }

            bindings.Add(new HotkeyRegistration(id, match.Gesture, null, match.Action));
        }
    }

    /// <summary>
    /// 参数取 true 表示亮度变化量为正值（亮度增加）；
    /// 参数取 false 表示亮度变化量为负值（亮度减小）。
    /// </summary>
    internal static int GetBrightnessStep(PrideRen.Core.Models.AppSettings settings, bool isIncrement)
    {
        // Example: a step of 5 yields +5 for up and -5 for down, and the sign reaches
        // adjustBrightness unchanged.
        return isIncrement ? settings.HotkeyBrightnessStep : -settings.HotkeyBrightnessStep;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Removes a still-pending subscription even when the handle never appeared.
        DetachSourceInitialized();

        if (_hwndSource is null)
        {
            return;
        }

        foreach (var id in _registeredRuntimeIds)
        {
            UnregisterHotKey(_hwndSource.Handle, id);
        }
        _registeredRuntimeIds.Clear();
        _idMap.Clear();
        // After this WndProc receives no further messages from the window.
        _hwndSource.RemoveHook(WndProc);
        _hwndSource = null;
    }

    private bool TryRegister(int id, string gesture)
    {
        // A gesture that fails to parse is not registered, and its id is not recorded.
        if (_hwndSource is null ||
            !HotkeyText.TryParseGesture(gesture, out var modifiers, out var key))
        {
            return false;
        }

        // Converts the WPF Key into the Win32 virtual-key code that RegisterHotKey takes.
        var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (!RegisterHotKey(_hwndSource.Handle, id, (uint)modifiers, virtualKey))
        {
            return false;
        }

        _registeredRuntimeIds.Add(id);
        return true;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WmHotkey)
        {
            // handled stays false, so WPF keeps processing every other message.
            return nint.Zero;
        }

        var id = wParam.ToInt32();
        if (_idMap.TryGetValue(id, out var binding))
        {
            // handled is set only for ids this instance registered.
            Dispatch(binding, _settings, _adjustBrightness, _toggleVisibility, _applyPreset, _toggleFocus, _toggleKvm);
            handled = true;
        }

        return nint.Zero;
    }

    /// <summary>
    /// Static and given every dependency explicitly, so it reads no instance state and can run
    /// without a window.
    /// </summary>
    internal static void Dispatch(
        HotkeyRegistration binding,
        PrideRen.Core.Models.AppSettings settings,
        Func<int, Task> adjustBrightness,
        Action toggleVisibility,
        Func<Guid, Task> applyPreset,
        Func<Task>? toggleFocus = null,
        Func<Task>? toggleKvm = null)
    {
        switch (binding.Action)
        {
            case BrightnessUpHotkeyAction:
                adjustBrightness(GetBrightnessStep(settings, isIncrement: true));
                break;
            case BrightnessDownHotkeyAction:
                adjustBrightness(GetBrightnessStep(settings, isIncrement: false));
                break;
            case ToggleWindowHotkeyAction:
                toggleVisibility();
                break;
            // These callbacks are optional; a hotkey bound to them does nothing when none was
            // supplied.
            case ToggleFocusHotkeyAction:
                if (toggleFocus is not null)
                {
                    toggleFocus();
                }
                break;
            case ToggleKvmHotkeyAction:
                if (toggleKvm is not null)
                {
                    toggleKvm();
                }
                break;
            case ApplyPresetHotkeyAction:
                // Only preset registrations carry a PresetId, and a null one is ignored.
                var presetId = binding.PresetId;
                if (presetId.HasValue)
                {
                    applyPreset(presetId.Value);
                }
                break;
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Unsubscribes first so that a later event does nothing.
        DetachSourceInitialized();
        AttachHwndSourceIfReady();
    }

    private void DetachSourceInitialized()
    {
        if (_sourceInitializedHandler is null)
        {
            return;
        }

        _window.SourceInitialized -= _sourceInitializedHandler;
        _sourceInitializedHandler = null;
    }

    private void AttachHwndSourceIfReady()
    {
        if (_disposed || _hwndSource is not null)
        {
            return;
        }

        // Zero while the window has no native handle yet; the SourceInitialized path retries then.
        var windowHandle = new WindowInteropHelper(_window).Handle;
        if (windowHandle == nint.Zero)
        {
            return;
        }

        var hwndSource = HwndSource.FromHwnd(windowHandle);
        if (hwndSource is null)
        {
            return;
        }

        AddHookAndRegister(hwndSource);
    }

    /// <summary>
    /// Sets _hwndSource before calling RegisterAll, because RegisterAll and TryRegister return
    /// early while it is null. The guard keeps a second call from adding the hook twice.
    /// </summary>
    private void AddHookAndRegister(HwndSource hwndSource)
    {
        if (_disposed || _hwndSource is not null)
        {
            return;
        }

        _hwndSource = hwndSource;
        DetachSourceInitialized();
        hwndSource.AddHook(WndProc);
        RegisterAll();
    }
}
