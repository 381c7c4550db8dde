/*
 * Edits one hotkey setting through get and set delegates from the owner, so the view model never
 * keeps its own copy of the value. StartCaptureCommand enters capture mode. TryCapture then
 * accepts the first non-modifier key pressed with at least one modifier, formats it, passes it to
 * the set delegate and leaves capture mode. ClearCommand writes null, and CancelCapture only
 * leaves capture mode. DisplayText re-reads the getter on every access.
 */
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.App.Resources;
using System.Windows.Input;

namespace PrideRen.App.ViewModels;

/// <summary>
/// 快捷键输入框 ViewModel。点击开始录制，下一次组合按键即确认并持久化。
/// </summary>
public sealed class HotkeyEditorViewModel : ObservableObject
{
    private readonly string labelKey;
    private readonly Func<string?> getValue;
    private readonly Action<string?> setValue;

    /// <summary>快捷键配置项显示名称。</summary>
    public string Label => Localizer.Translate(labelKey);

    /// <summary>快捷键绑定的目标类型。</summary>
    public HotkeyActionKind Kind { get; }

    private bool isCapturing;

    /// <summary>是否正在录制组合按键。</summary>
    public bool IsCapturing
    {
        get => isCapturing;
        private set
        {
            // DisplayText is raised even when Set reports no change, so bindings re-read it
            // whenever the property is assigned.
            Set(ref isCapturing, value);
            // DisplayText 计算属性也会变化，一并通知。
            Raise(nameof(DisplayText));
        }
    }

    /// <summary>输入框显示文本。录制中显示提示，否则显示当前组合的文本。</summary>
    public string DisplayText
    {
        get
        {
            if (IsCapturing)
            {
                return Localizer.Translate(Texts.PressKeysPlaceholderKey);
            }

            // Calls the owner's getter on each read, so changes written through setValue appear
            // after the next DisplayText notification.
            return HotkeyText.FormatOrNotSet(getValue());
        }
    }

    /// <summary>进入录制模式。</summary>
    public RelayCommand StartCaptureCommand { get; }

    /// <summary>清除当前配置并结束录制。</summary>
    public RelayCommand ClearCommand { get; }

    /// <summary>初始化输入框。</summary>
    /// <param name="labelKey">本地化标签键名。</param>
    /// <param name="get">返回当前配置值（手势字符串或 null）。</param>
    /// <param name="set">写回新配置值（手势字符串或 null）并持久化。</param>
    /// <param name="kind">快捷键目标类型。</param>
    public HotkeyEditorViewModel(
        string labelKey,
        Func<string?> get,
        Action<string?> set,
        HotkeyActionKind kind = HotkeyActionKind.Preset)
    {
        this.labelKey = labelKey;
        getValue = get;
        setValue = set;
        Kind = kind;
        StartCaptureCommand = new RelayCommand(() => IsCapturing = true);
        // Writes null before leaving capture mode, so the notification from IsCapturing shows the
        // cleared value; works whether or not capture was active.
        ClearCommand = new RelayCommand(() => { setValue(null); IsCapturing = false; });
    }

    /// <summary>刷新本地化展示情报。</summary>
    public void RefreshLocalization()
    {
        // Both properties depend on Localizer, so both must be re-raised after the language
        // changes.
        Raise(nameof(Label));
        Raise(nameof(DisplayText));
    }

    /// <summary>尝试捕获当前按键组合。</summary>
    /// <param name="modifiers">当前按下的修饰键。</param>
    /// <param name="key">当前按下的主键。</param>
    /// <returns>若成功捕获并持久化返回 true；纯修饰键无效组合返回 false。</returns>
    public bool TryCapture(ModifierKeys modifiers, Key key)
    {
        // Examples: Ctrl+F5 while capturing is accepted; F5 alone (no modifier) or Ctrl with
        // LeftCtrl as the key is rejected, and capture stays active.
        if (!IsCapturing || modifiers == ModifierKeys.None || HotkeyText.IsModifierKey(key))
        {
            return false;
        }

        // The value is stored before capture ends so the DisplayText notification raised by
        // IsCapturing already reads the new gesture.
        setValue(HotkeyText.FormatGesture(modifiers, key));
        IsCapturing = false;
        return true;
    }

    /// <summary>取消录制，保留原配置。</summary>
    public void CancelCapture()
    {
        IsCapturing = false;
    }
}
