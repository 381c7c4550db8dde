/*
 * Holds one adjustable item of a preset: whether it is applied, the value to write, and the
 * device's name and measured value. Value and CurrentValue are both held between 0 and 100. The
 * public Value setter raises ValueCaption only when the stored number changes. ApplyMonitorFeature
 * updates only the device-side fields, leaving the enabled flag and target value untouched.
 */
using System;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// 预设中单个调整项目的数据层。
/// 既承载编辑器里的勾选状态和欲写入值，也承载设备友好名与当前实测值。
/// </summary>
public sealed class PresetFeatureViewModel : ObservableObject
{
    /// <summary>DDC/CI VCP 代码。</summary>
    public byte Code { get; }

    private string name;

    /// <summary>显示名称。</summary>
    public string Name
    {
        get => name;
        private set => Set(ref name, value);
    }

    /// <summary>VCP 分类（所属组）。</summary>
    public FeatureKind Kind { get; }

    /// <summary>代码的 Hex 显示文本，便于与设备规格对照。</summary>
    public string CodeText => $"0x{Code:X2}";

    private bool isEnabled;

    /// <summary>是否参与应用。未勾选时该项目的值不写入设备。</summary>
    public bool IsEnabled
    {
        get => isEnabled;
        set => Set(ref isEnabled, value);
    }

    private uint value;

    /// <summary>预期编辑值，限制在 0 到 100。</summary>
    public uint Value
    {
        get => value;
        set
        {
            // Values above 100 are cut down, e.g. 150 is stored as 100.
            var clamped = Math.Min(value, 100u);
            // ValueCaption is raised only when the clamped value differs from the stored one;
            // setting 150 twice notifies once.
            if (Set(ref this.value, clamped))
            {
                Raise(nameof(ValueCaption));
            }
        }
    }

    /// <summary>编辑区显示的数值与单位文本。</summary>
    public string ValueCaption => $"{Value}%";

    private uint currentValue;

    /// <summary>当前实测值，限制在 0 到 100。</summary>
    public uint CurrentValue
    {
        get => currentValue;
        // Here `value` is the setter's argument, not the field, so the incoming reading is clamped
        // before it is stored.
        private set => Set(ref currentValue, Math.Min(value, 100u));
    }

    /// <summary>初始化预设调整项目，编辑值与实测值限制在 0 到 100。</summary>
    public PresetFeatureViewModel(byte code, string name, FeatureKind kind, bool isEnabled, uint value, uint currentValue)
    {
        Code = code;
        this.name = name;
        Kind = kind;
        this.isEnabled = isEnabled;
        // Fields are assigned directly, so construction raises no change notifications, but both
        // numbers are clamped as in the setters.
        this.value = Math.Min(value, 100u);
        this.currentValue = Math.Min(currentValue, 100u);
    }

    /// <summary>用设备报回的友好名与当前实测值刷新该项目的显示数据，不触碰勾选与欲写入值。</summary>
    /// <param name="feature">设备报回的项目描述符。</param>
    internal void ApplyMonitorFeature(MonitorFeature feature)
    {
        Name = feature.Name;
        // A null percentage keeps the current measured value, while Name is always replaced by the
        // device's name.
        CurrentValue = feature.Percentage ?? CurrentValue;
    }
}
