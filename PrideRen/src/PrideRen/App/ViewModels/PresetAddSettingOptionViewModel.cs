/*
 * One entry in a preset target's add-setting menu. It carries a group name and an optional VCP
 * code, and AddCommand runs the supplied add action. The code-based flags let a view tell volume
 * and the three colour channels apart. The group class gathers the options that share one group
 * name.
 */
using System.Collections.ObjectModel;
using Adapters;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed class PresetAddSettingOptionViewModel(
    string name,
    string groupName,
    PresetSettingKind kind,
    Action add,
    byte? vcpCode = null)
{
    public string Name { get; } = name;
    public string GroupName { get; } = groupName;
    public PresetSettingKind Kind { get; } = kind;
    public byte? VcpCode { get; } = vcpCode;
    public bool IsVolume => CodeLabels.IsSpecialCode(VcpCode);
    /// <summary>
    /// A null code matches no channel, so all three channel flags are false for settings without a
    /// code.
    /// </summary>
    public bool IsRedChannel => ColorChannelCodes.IsRedCode(VcpCode);
    public bool IsGreenChannel => ColorChannelCodes.IsGreenCode(VcpCode);
    public bool IsBlueChannel => ColorChannelCodes.IsBlueCode(VcpCode);
    public Mvvm.RelayCommand AddCommand { get; } = new Mvvm.RelayCommand(add);
}

public sealed class PresetAddSettingGroupViewModel(string name)
{
    public string Name { get; } = name;
    public ObservableCollection<PresetAddSettingOptionViewModel> Options { get; } = [];
}
