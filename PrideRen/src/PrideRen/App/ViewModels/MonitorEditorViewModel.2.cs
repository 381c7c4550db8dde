/*
 * Edits one monitor's settings. It shows identity and capability details read from a
 * MonitorSnapshot and keeps observable lists of inputs and feature toggles. Schedule and
 * idle-dimming setters write straight into the MonitorProfile. The custom name, reassociation key,
 * input list and feature toggles are copied into the profile only when SyncToProfile runs, so that
 * call must come before the profile is saved. OnLiveMonitorChanged swaps in a fresh snapshot and
 * updates both lists in place, which keeps the existing editor objects and their pending edits.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.App.Views;

namespace PrideRen.App.ViewModels;

public sealed class MonitorEditorViewModel : ObservableObject
{
/// <summary>
/// _liveMonitor may be null, and then power support and saturation fall back to the snapshot or to
/// null. _newInputCode and _newInputName start as placeholder text, and AddInput parses whatever
/// the code field holds.
/// </summary>
private readonly IMonitorControlService _control; private readonly Action<string> _status; private MonitorItemViewModel? _liveMonitor; private readonly Action<MonitorEditorViewModel> _openWizard; private string _customName; private string _reassociationKey; private string _newInputCode = "New input code",
        _newInputName = "Name (optional)";

    public MonitorSnapshot Snapshot { get; private set; }
public MonitorProfile Profile { get; }

public string Id => Snapshot.Identity.StableId;
    public HdrState ReliableHdrState => _liveMonitor?.ReliableHdrState;
    public uint? ConfirmedSaturationPercentage => _liveMonitor?.Saturation?.ConfirmedPercentage;
    /// <summary>
    /// Without a live monitor, power control is assumed for any external display that reports
    /// DDC/CI.
    /// </summary>
    public bool SupportsMonitorPower => _liveMonitor?.SupportsPower ?? (!Snapshot.IsInternalDisplay && Snapshot.Capabilities.SupportsDdcCi);
public string DisplayName => DisplayNameResolver.GetDisplayName(Snapshot, CustomName);
    public string DetectedName => DisplayNameResolver.GetDisplayName(Snapshot);
    public string WindowsDisplayNumber => MonitorItemViewModel.ParseWindowsDisplayNumber(DeviceName);
    public bool IsPrimary => Snapshot.IsPrimary;
    public bool IsInternalDisplay => Snapshot.IsInternalDisplay;
    public bool SupportsDdcCi => Snapshot.Capabilities.SupportsDdcCi;
    public bool ShowInputSurface => !IsInternalDisplay && Snapshot.Capabilities.SupportsInputSource;
    public bool ShowAvailableSettings => !IsInternalDisplay && SupportsDdcCi && Features.Count > 0;
    /// <summary>
    /// An external display shows exactly one of the available-settings panel and the no-DDC notice,
    /// while an internal display shows neither.
    /// </summary>
    public bool ShowNoDdcControls => !IsInternalDisplay && !(SupportsDdcCi && Features.Count > 0);
public bool HasBadge => IsPrimary || IsInternalDisplay;
    public string BadgeText => IsPrimary ? Localizer.Translate("Common.Primary") : IsInternalDisplay ? Localizer.Translate("Common.Internal") : string.Empty;
public string MasterSummary => Snapshot.Bounds is { } bounds ? $"{bounds.Width}×{bounds.Height}" : string.Empty;

    /// <summary>
    /// Blank parts are dropped before joining, so a monitor with no bounds and no refresh rate
    /// yields just "Manufacturer · Model". A 2560×1440 panel at 144 yields "… · 2560×1440 · 144Hz".
    /// </summary>
    public string IdentitySummary => string.Join(" · ", new[] { Manufacturer, Model, Snapshot.Bounds is { } bounds ? $"{bounds.Width}×{bounds.Height}" : null, Snapshot.RefreshRateHertz is > 0 ? $"{Snapshot.RefreshRateHertz.Value:0}Hz" : null }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string Manufacturer => Snapshot.Identity.Manufacturer;
    public string Model => Snapshot.Identity.ProductCode;
public string SerialNumber => Snapshot.Identity.SerialNumber;
    public string HardwareId => Snapshot.Identity.StableId;
public string DisplayPath => Snapshot.Identity.DisplayPath;
public string DeviceName => Snapshot.Identity.DeviceName;
    /// <summary>
    /// For bounds at (-1920, 0) of 1920×1080 at 60 this gives "-1920,0 · 1920×1080 · 60Hz". The
    /// rate part is omitted when it is missing or not above zero.
    /// </summary>
    public string PositionSummary => Snapshot.Bounds is { } bounds ? $"{bounds.Left},{bounds.Top} · {bounds.Width}×{bounds.Height}{(Snapshot.RefreshRateHertz is > 0 ? $" · {Snapshot.RefreshRateHertz.Value:0}Hz" : string.Empty)}" : Localizer.Translate("Dashboard.NoPosition");
/// <summary>
/// Only the unknown-connector label goes through the localizer. The four known connectors use fixed
/// text.
/// </summary>
public string ConnectionSummary => Snapshot.ConnectorTechnology switch { ConnectorTechnology.Internal => "Internal display", ConnectorTechnology.DisplayPort => "DisplayPort", ConnectorTechnology.Hdmi => "HDMI", ConnectorTechnology.Dvi => "DVI", _ => Localizer.Translate("Editor.Connector.Unknown") };
    public bool UsesFallbackInputs => Snapshot.Capabilities.InputSourcesAreFallback;
/// <summary>
/// The fallback message wins over the count, so fallback inputs never show the "reported" text.
/// </summary>
public string InputDiscoveryMessage => UsesFallbackInputs ? Localizer.Translate("Editor.InputDiscovery.UsingFallback") : Inputs.Count == 0 ? Localizer.Translate("Editor.InputDiscovery.None") : Localizer.TranslateFormat("Editor.InputDiscovery.Reported", new object[] { Inputs.Count });
    public string CustomName
{
get => _customName;
        set
{
            // Set returns false when the value is unchanged, so the dependent notifications fire
            // only on a real change.
            if(!Set(ref _customName,value)) return;
Raise(nameof(DisplayName)); Raise(nameof(ShowRenamePlaceholder));
}
}
public bool ShowRenamePlaceholder=>string.IsNullOrWhiteSpace(CustomName); public string ReassociationKey { get => _reassociationKey; set => Set(ref _reassociationKey,value); } public string NewInputCode{get=>_newInputCode;set=>Set(ref _newInputCode,value);} public string NewInputName{get=>_newInputName;set=>Set(ref _newInputName,value);}
public ObservableCollection<InputEditorViewModel> Inputs { get; } = new();
    public ObservableCollection<FeatureToggleViewModel> Features { get; } = new();
    public ObservableCollection<FeatureToggleViewModel> CommonFeatures { get; } = new();
/// <summary>
/// Unlike CustomName, these setters write into Profile at once. ScheduledBrightness is capped, so
/// 150 is stored as 100. IsScheduleValid is true while the schedule is off. Otherwise both times
/// must match "HH:mm" exactly, so "07:30" passes and "7:30" fails.
/// </summary>
public ObservableCollection<FeatureToggleViewModel> RareFeatures { get; } = new(); public bool HasRareFeatures => RareFeatures.Count > 0; public bool HasDetectedFeatures => Features.Count > 0; public bool IdleDimmingEnabled { get=>Profile.IdleDimmingEnabled; set { Profile.IdleDimmingEnabled=value; Raise(nameof(IdleDimmingEnabled)); } } public bool ScheduleEnabled { get=>Profile.ScheduleEnabled; set { Profile.ScheduleEnabled=value; Raise(nameof(ScheduleEnabled)); } } public string ScheduleStart { get=>Profile.ScheduleStart; set { Profile.ScheduleStart=value; Raise(nameof(ScheduleStart)); Raise(nameof(IsScheduleValid)); } } public string ScheduleEnd { get=>Profile.ScheduleEnd; set { Profile.ScheduleEnd=value; Raise(nameof(ScheduleEnd)); Raise(nameof(IsScheduleValid)); } } public uint ScheduledBrightness { get=>Profile.ScheduledBrightness; set { Profile.ScheduledBrightness=Math.Min(value,100); Raise(nameof(ScheduledBrightness)); } } public bool IsScheduleValid => !ScheduleEnabled || TimeOnly.TryParseExact(ScheduleStart,"HH:mm",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _) && TimeOnly.TryParseExact(ScheduleEnd,"HH:mm",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _); public bool NeedsInputDetectionReview=>MonitorInputSourceResolver.NeedsInputDetectionReview(Snapshot,Profile);
public RelayCommand AddInputCommand { get; } public RelayCommand ResetInputsCommand { get; } public RelayCommand OpenInputWizardCommand { get; }

    /// <summary>
    /// openWizard replaces the default wizard action, and liveMonitor may be omitted when no live
    /// monitor is known.
    /// </summary>
    public MonitorEditorViewModel(MonitorSnapshot snapshot, MonitorProfile profile, IMonitorControlService control, Action<string> status, MonitorItemViewModel? liveMonitor=null, Action<MonitorEditorViewModel>? openWizard=null)
    {
        Snapshot = snapshot;
        Profile = profile;
        _control = control;
        _status = status;
        _liveMonitor = liveMonitor;
        _openWizard = openWizard ?? OpenWizard;
        _customName = profile.CustomName;
        _reassociationKey = profile.ReassociationKey;
        // The handler is attached before RefreshInputs so that the first fill already sets each
        // item's up/down availability.
        Inputs.CollectionChanged += (_,_) => RefreshInputOrderCommands();
        RefreshInputs();
        // Features with blank names are skipped, and the rest are ordered by where their code
        // appears in CodeLabels.
        foreach (var feature in snapshot.Capabilities.AdjustableFeatures.Where(feature => !string.IsNullOrWhiteSpace(feature.Name)).OrderBy(feature=>CodeLabels.IndexOfCode(feature.Code)))
{
var toggle = new FeatureToggleViewModel(feature, profile.EnabledFeatureCodes.Contains(feature.Code));
Features.Add(toggle);
            // Every toggle goes into Features and into exactly one of the two sublists. A rare
            // feature that the profile already enables stays in CommonFeatures so it remains
            // visible.
            if (toggle.IsRare && !toggle.IsEnabled) RareFeatures.Add(toggle); else CommonFeatures.Add(toggle);
}
// The commands are built after the lists, and the wizard command passes this editor to the chosen
// wizard action.
AddInputCommand=new RelayCommand(AddInput);ResetInputsCommand=new RelayCommand(ResetInputs);OpenInputWizardCommand=new RelayCommand(()=>_openWizard(this));
}

    /// <summary>
    /// Updates localized display strings without rebuilding the complete editor.
    /// </summary>
    public void RefreshLocalization()
    {
        Raise(nameof(DisplayName));
        Raise(nameof(DetectedName));
        Raise(nameof(ShowRenamePlaceholder));
        Raise(nameof(InputDiscoveryMessage));
        Raise(nameof(PositionSummary));
        Raise(nameof(ConnectionSummary));
        Raise(nameof(BadgeText));
        Raise(nameof(HasDetectedFeatures));
        Raise(nameof(HasRareFeatures));

        // Each child view model refreshes its own localized text.
        foreach (var input in Inputs)
        {
            input.RefreshLocalization();
        }

        foreach (var feature in Features)
        {
            feature.RefreshLocalization();
        }
    }

    /// <summary>
    /// Replaces the live monitor reference without discarding user edits.
    /// </summary>
    internal void OnLiveMonitorChanged(MonitorItemViewModel liveMonitor)
    {
        _liveMonitor = liveMonitor;
        // Snapshot must be replaced before the two refresh calls, because both read their inputs
        // and features from it.
        Snapshot = liveMonitor.Snapshot;
        RefreshInputInPlace();
        RefreshFeatures();
        Raise(nameof(ConfirmedSaturationPercentage));
        Raise(nameof(SupportsMonitorPower));
        Raise(nameof(DisplayName));
        Raise(nameof(DetectedName));
        Raise(nameof(WindowsDisplayNumber));
        Raise(nameof(IsPrimary));
        Raise(nameof(IsInternalDisplay));
        Raise(nameof(SupportsDdcCi));
        Raise(nameof(ShowInputSurface));
        Raise(nameof(ShowAvailableSettings));
        Raise(nameof(ShowNoDdcControls));
        Raise(nameof(HasBadge));
        Raise(nameof(MasterSummary));
        Raise(nameof(IdentitySummary));
        Raise(nameof(HardwareId));
        Raise(nameof(BadgeText));
        Raise(nameof(PositionSummary));
        Raise(nameof(ConnectionSummary));
        Raise(nameof(Manufacturer));
        Raise(nameof(Model));
        Raise(nameof(SerialNumber));
        Raise(nameof(DisplayPath));
        Raise(nameof(DeviceName));
        Raise(nameof(UsesFallbackInputs));
        Raise(nameof(InputDiscoveryMessage));
        Raise(nameof(HasDetectedFeatures));
        // These notifications use literal names rather than nameof, so bindings on those names
        // re-read too.
        Raise("InputOrderingTemporarilyUnavailable");
        Raise(nameof(HasRareFeatures));
        Raise("IdleDimmingPickerEnabled");
        Raise("IdleDimmingPickerHelpText");
        Raise("IdleDimmingInputDiagnostic");
    }

    /// <summary>
    /// Rebuilds the input list from the snapshot and the profile.
    /// </summary>
    private void RefreshInputs()
    {
        Inputs.Clear();
// When the snapshot reports corrected input sources, the profile's custom inputs are ignored
// entirely.
var editableCustomInputs = Snapshot.Capabilities.InputSourcesAreCorrected ? new List<InputSource>() : Profile.CustomInputs;
        // Grouping by code and taking the last item lets a custom input override a detected one.
        // Detected 0x0F "DisplayPort 1" plus custom 0x0F "Laptop" yields one entry named "Laptop",
        // which is then placed according to Profile.InputOrder.
        foreach (var input in MonitorInputSourceResolver.OrderByCustom(Snapshot.Capabilities.InputSources.Concat(editableCustomInputs).GroupBy(source => source.Code).Select(group => group.Last()), Profile.InputOrder))
        {
            // An input is shown unless its code is hidden, and idle dimming is allowed only for
            // listed codes. The save and move callbacks let each row act on this editor.
            Inputs.Add(new InputEditorViewModel(input, !Profile.HiddenInputCodes.Contains(input.Code), Profile.IdleDimmingInputCodes.Contains(input.Code), SaveInputAsync, MoveInput, MoveInputDown));
        }
    }

    /// Updates live input metadata without discarding edit selections for unchanged inputs.
    private void RefreshInputInPlace()
    {
var editableCustomInputs = Snapshot.Capabilities.InputSourcesAreCorrected ? new List<InputSource>() : Profile.CustomInputs;
        // The live list is built exactly as in RefreshInputs, so a full rebuild and an in-place
        // update agree on content and order.
        var liveInputs = MonitorInputSourceResolver.OrderByCustom(Snapshot.Capabilities.InputSources.Concat(editableCustomInputs).GroupBy(source => source.Code).Select(group => group.Last()), Profile.InputOrder).ToArray();
var liveInputCodes=liveInputs.Select(input=>input.Code).ToHashSet();

// Removal runs backwards so that deleting an item does not shift positions that are still to be
// checked.
for(var index=Inputs.Count-1;index>=0;index--)
{
    if(liveInputCodes.Contains(Inputs[index].Code))
    {
        continue;
    }

    Inputs.RemoveAt(index);
}

// After each pass, Inputs[0..index] matches liveInputs[0..index]. Missing editors are inserted and
// existing ones are moved, so the final order equals the live order.
for(var index=0;index<liveInputs.Length;index++)
{
    var input=liveInputs[index];
    var editor=Inputs.FirstOrDefault(item=>item.Code==input.Code);

    if(editor is null)
    {
        editor=new InputEditorViewModel(input,!Profile.HiddenInputCodes.Contains(input.Code),Profile.IdleDimmingInputCodes.Contains(input.Code),SaveInputAsync,MoveInput,MoveInputDown);
        Inputs.Insert(index,editor);
    }
    else
    {
        // Detected names are refreshed from the device, but a code stored in Profile.CustomInputs
        // keeps the name in its editor.
        if(!Profile.CustomInputs.Any(source=>source.Code==input.Code))
        {
            editor.Name=input.Name;
        }

        // Move keeps the same editor instance, so its visibility and idle-dimming choices survive.
        var currentIndex = Inputs.IndexOf(editor);
        if(currentIndex!=index)
        {
            Inputs.Move(currentIndex,index);
        }
    }
}
    }

    /// <summary>
    /// Updates adjustable feature controls in place while keeping existing toggles.
    /// </summary>
    private void RefreshFeatures()
    {
        var liveFeatures = Snapshot.Capabilities.AdjustableFeatures.Where(feature => !string.IsNullOrWhiteSpace(feature.Name)).OrderBy(feature=>CodeLabels.IndexOfCode(feature.Code)).ToArray();
var liveCodes=liveFeatures.Select(feature=>feature.Code).ToHashSet();

for(var index=Features.Count-1;index>=0;index--)
{
    var editor=Features[index];
    if(liveCodes.Contains(editor.Code))
    {
        continue;
    }

    // The editor is removed from both sublists because it may sit in either one.
    CommonFeatures.Remove(editor);
    RareFeatures.Remove(editor);
    Features.RemoveAt(index);
}

for(var index=0;index<liveFeatures.Length;index++)
{
    var feature=liveFeatures[index];
    var editor=Features.FirstOrDefault(item=>item.Code==feature.Code);
    if(editor is null)
    {
        editor=new FeatureToggleViewModel(feature, Profile.EnabledFeatureCodes.Contains(feature.Code));
        Features.Insert(index,editor);
        // New toggles are sorted into a sublist with the constructor's rule. Existing toggles keep
        // their sublist and are only reordered within Features.
        if(editor.IsRare&&!editor.IsEnabled) RareFeatures.Add(editor); else CommonFeatures.Add(editor);
        continue;
    }

    editor.ApplyFeature(feature);
    var currentIndex=Features.IndexOf(editor);
    if(currentIndex!=index)
    {
        Features.Move(currentIndex,index);
    }
}
    }

    /// <summary>
    /// Copies the editor state into Profile. The identity fields are written before StableId is
    /// rebuilt from them, so their order matters.
    /// </summary>
    public void SyncToProfile()
{
// HardwareStableId is filled only once, and only when the snapshot has no reassociation key.
// Otherwise it is assigned its own null value and stays null.
if(Profile.HardwareStableId==null) Profile.HardwareStableId=Snapshot.Identity.ReassociationKey==null ? Snapshot.Identity.StableId : Profile.HardwareStableId;
        Profile.CustomName = CustomName;
        Profile.ReassociationKey=ReassociationKey;
        Profile.LastKnownDisplayPath=Snapshot.Identity.DisplayPath;
        Profile.LastKnownDeviceName=Snapshot.Identity.DeviceName;
        Profile.Manufacturer=Snapshot.Identity.Manufacturer;
        Profile.ProductCode=Snapshot.Identity.ProductCode;
        Profile.SerialNumber=Snapshot.Identity.SerialNumber;
        // Code 0x10 is always included, and Distinct drops it again if the user already enabled
        // it.
        Profile.EnabledFeatureCodes = Features.Where(feature => feature.IsEnabled).Select(feature => feature.Code).Append((byte)0x10).Distinct().ToList();
        // The cap is applied again because Profile can be changed outside the ScheduledBrightness
        // setter.
        Profile.ScheduledBrightness=Math.Min(Profile.ScheduledBrightness,100);
        // StableId is rebuilt when a reassociation key is set or no StableId exists yet. Otherwise
        // the stored id is kept.
        if(!string.IsNullOrWhiteSpace(ReassociationKey)||string.IsNullOrWhiteSpace(Profile.StableId)) Profile.StableId=MonitorIdentityBuilder.BuildStableId(Profile.Manufacturer,Profile.ProductCode,Profile.SerialNumber,Profile.LastKnownDisplayPath,Profile.LastKnownDeviceName,ReassociationKey);
// Every editor row is saved as a custom input, unless the snapshot's sources are corrected, in
// which case an empty list is stored.
Profile.CustomInputs=BuildCustomInputs(Snapshot,Inputs.Select(i=>new InputSource(i.Code,i.Name, true)));
Profile.HiddenInputCodes = Inputs.Where(i => !i.IsShownInMainWindow).Select(i => i.Code).ToList();
        Profile.IdleDimmingInputCodes = Inputs.Where(input => input.IsIdleDimmingAllowed).Select(input => input.Code).ToList();
// The current row order is saved and is later applied by MonitorInputSourceResolver.OrderByCustom.
Profile.InputOrder = Inputs.Select(i => i.Code).ToList();
}
    private void MoveInput(InputEditorViewModel input)=>MoveInput(input,-1);
    private void MoveInputDown(InputEditorViewModel input)=>MoveInput(input,1);
    /// <summary>
    /// A move past either end, or of an input not in the list, is ignored. After every collection
    /// change the first row loses "up" and the last row loses "down", and with a single row both
    /// are off.
    /// </summary>
    private void MoveInput(InputEditorViewModel input,int offset){var old=Inputs.IndexOf(input);var target=old+offset;if(old<0||target<0||target>=Inputs.Count)return;Inputs.Move(old,target);}    private void RefreshInputOrderCommands(){for(var index=0;index<Inputs.Count;index++)Inputs[index].UpdateMoveAvailability(index>0,index<Inputs.Count-1);}    internal static List<InputSource> BuildCustomInputs(MonitorSnapshot snapshot,IEnumerable<InputSource> editedInputs)=>snapshot.Capabilities.InputSourcesAreCorrected?new():editedInputs.ToList();

    private void AddInput()
{
// Text such as "0x1F" or " 1f " parses to 0x1F. Text that is not hex, or above FF, fails, as the
// starting placeholder does, and only a status message is shown.
if(!byte.TryParse(NewInputCode.Trim().Replace("0x",string.Empty,StringComparison.OrdinalIgnoreCase),System.Globalization.NumberStyles.HexNumber,null,out var code)) {_status("Enter a valid hexadecimal input code."); return;}
// An existing code is renamed rather than duplicated. A new input starts visible with idle dimming
// off.
var existing=Inputs.FirstOrDefault(input=>input.Code==code);if(existing!=null) existing.Name=NewInputName;else Inputs.Add(new(new InputSource(code,NewInputName,true), true, false, SaveInputAsync, MoveInput, MoveInputDown));
}
    /// <summary>
    /// Clears the profile's input customizations and rejected suggestions, then rebuilds the rows
    /// from the snapshot alone.
    /// </summary>
    private void ResetInputs()
{
        Profile.CustomInputs=new();
        Profile.HiddenInputCodes=new();
        Profile.InputOrder=new();
        Profile.RejectedInputSuggestions=new();
        RefreshInputs();
        // Rejected suggestions were cleared, so the review flag may have changed.
        Raise(nameof(NeedsInputDetectionReview));
    }
    /// <summary>
    /// Reports progress, asks the control service to switch this monitor's input, and tells the
    /// live monitor only on success. The result message is shown in every case.
    /// </summary>
    private async Task SaveInputAsync(InputEditorViewModel input)
{
        _status(
            "Setting input " + input.Name + "…");
        var result=await _control.SetInputAsync(Id,input.Code);
        if(result.Status==MonitorOperationStatus.Succeeded)_liveMonitor?.OnInputChanged(input.Code);
_status(result.Message);
}
    /// <summary>
    /// Renames the matching row or adds it as a visible custom input. A previous rejection of that
    /// code is removed, and the review flag is raised only if one was actually removed.
    /// </summary>
    internal void ApplyInputSuggestion(byte code,string name){
var input=Inputs.FirstOrDefault(item=>item.Code==code);
if(input!=null){input.Name=name;}else{Inputs.Add(new(new InputSource(code,name,true), true, false, SaveInputAsync, MoveInput, MoveInputDown));}
if(Profile.RejectedInputSuggestions.RemoveAll(item=>item.Code==code)>0){Raise(nameof(NeedsInputDetectionReview));}
}
/// <summary>
/// When addToCommon is false the row is removed from the editor. The code and name pair is recorded
/// once, with duplicates skipped, and the review flag is then raised.
/// </summary>
internal void RejectInputSuggestion(byte code,string name,bool addToCommon){
if(!addToCommon){var input=Inputs.FirstOrDefault(item=>item.Code==code);if(input!=null)Inputs.Remove(input);}
if(!Profile.RejectedInputSuggestions.Any(item=>item.Code==code&&item.SuggestedName==name))Profile.RejectedInputSuggestions.Add(new(code,name));
Raise(nameof(NeedsInputDetectionReview));
}
    /// <summary>
    /// Default wizard action, which passes this editor along with its live monitor, control service
    /// and status callback.
    /// </summary>
    private void OpenWizard(MonitorEditorViewModel input) => InputWizardWindow.Show(input, _liveMonitor, _control, _status);
}
