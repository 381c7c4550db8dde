/*
 * Wraps monitor features and input sources in bindable view models that raise change notifications
 * so WPF bindings refresh, and defines small option records for the settings pickers.
 * FeatureToggleViewModel is built from a MonitorFeature that must already hold a percentage, and
 * later reads update its name and value in place through UpdateFromFeature. InputEditorViewModel
 * hands testing and reordering to callbacks supplied by its owner. Its move commands stay disabled
 * until the owner calls UpdateMoveState. Localized text properties are computed on every read, so
 * RefreshLocalization only has to raise their names after a language switch.
 */
using System.Windows.Input;
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

/// <summary>Represents a view model for monitor feature toggle.</summary>
public sealed class FeatureToggleViewModel : ObservableObject
{
    private bool _isEnabled;
    private string _name;
    private readonly byte _code;
    private uint _currentPercentage;
    private readonly RelayCommand _toggleCommand;

    /// <summary>Gets the DDC/CI feature code represented by the view model.</summary>
    public byte Code => _code;

    /// <summary>Gets the localized display name for the monitor feature.</summary>
    public string Name => VcpCodeLookup.GetCodeLabel(Code, _name);

    /// <summary>Gets the VCP code text shown in the UI.</summary>
    public string CodeText => AppLimitsUi.FormatHexCode(Code);

    /// <summary>Gets the current DDC/CI value as a percentage.</summary>
    public uint CurrentPercentage
    {
        get => _currentPercentage;
        private set => _currentPercentage = value;
    }

    /// <summary>
    /// Computed from CurrentPercentage on each read, which is why UpdateFromFeature raises it
    /// alongside CurrentPercentage.
    /// </summary>
    public string CurrentValue => PrideRen.App.Views.Localization.LocalizedText.MainWindowFeatureValuePercent(CurrentPercentage);

    /// <summary>Gets a value indicating whether the feature can be toggled.</summary>
    public bool CanToggle => Code != VCPCodes.Brightness;

    /// <summary>Gets or sets a value indicating whether the feature is enabled.</summary>
    public bool IsEnabled
    {
        // Brightness always reads as enabled whatever _isEnabled holds, so it can never be
        // switched off.
        get => Code == VCPCodes.Brightness || _isEnabled;
        set
        {
            // Writes to brightness are dropped silently and raise no change notification.
            if (Code == VCPCodes.Brightness)
            {
                return;
            }

            Set(ref _isEnabled, value, nameof(IsEnabled));
        }
    }

    /// <summary>
    /// The command flips IsEnabled, and its can-execute is CanToggle. Code is readonly, so that
    /// result never changes and the command never needs RaiseCanExecuteChanged.
    /// </summary>
    public RelayCommand ToggleCommand => _toggleCommand;

    public bool IsRare => !VcpCodeLookup.IsSupportedCode(Code);

    public bool IsBrightness => Code == VCPCodes.Brightness;

    public bool IsVolume => VcpCodeLookup.IsVolumeCode(Code);

    public bool IsRedChannel => ChannelCodes.IsRedChannel(Code);

    public bool IsGreenChannel => ChannelCodes.IsGreenChannel(Code);

    public bool IsBlueChannel => ChannelCodes.IsBlueChannel(Code);

    /// <summary>Initializes a new instance of the FeatureToggleViewModel class.</summary>
    public FeatureToggleViewModel(MonitorFeature feature, bool enabled)
    {
        _code = feature.Code;
        _name = feature.Name;
        // Rejecting a feature without a percentage guarantees that every instance starts with a
        // real value.
        if (feature.Percentage is null)
            throw new ArgumentException(PrideRen.Core.Resources.Strings.ErrorFeatureReadFailed, nameof(feature));
        _currentPercentage = feature.Percentage.Value;
        // Forcing brightness on here keeps the stored flag consistent with what the getter
        // reports.
        _isEnabled = feature.Code == VCPCodes.Brightness || enabled;
        _toggleCommand = new RelayCommand(
            () => IsEnabled = !IsEnabled,
            () => CanToggle);
    }

    internal void UpdateFromFeature(MonitorFeature feature)
    {
        _name = feature.Name;
        // A failed read (null percentage) keeps the previous value. For example, an earlier 40
        // stays 40 rather than dropping to zero.
        _currentPercentage = feature.Percentage ?? _currentPercentage;
        // Name is recomputed from VcpCodeLookup with the stored name as fallback, so a new feature
        // name needs this notification. IsEnabled is left unchanged by updates.
        Raise(nameof(Name));
        Raise(nameof(CurrentPercentage));
        Raise(nameof(CurrentValue));
    }

    /// <summary>
    /// Name is looked up on every read, so raising it is enough to pick up the new language.
    /// </summary>
    public void RefreshLocalization() => Raise(nameof(Name));
}

/// <summary>Represents a selectable application theme.</summary>
public sealed record ThemeOption(AppTheme Value, string Name);

/// <summary>Represents a selectable application language.</summary>
public sealed record LanguageOption(AppLanguage Value, string Name);

/// <summary>Represents a selectable preset option.</summary>
public sealed record PresetSelectionOption(Guid? PresetId, string Name);

/// <summary>Represents a selectable low-battery threshold.</summary>
public sealed record BatteryThresholdOption(int Percent, string Name);

/// <summary>Represents a selectable keep-awake mode.</summary>
public sealed record PreventSleepModeOption(string Key, string Name, TimeSpan? Duration = null);

/// <summary>Represents a view model for monitor input editor.</summary>
public sealed class InputEditorViewModel : ObservableObject
{
    private string _name;
    private bool _isShownInMainWindow;
    private bool _isIdleDimmingAllowed;
    private bool _canMoveUp;
    private bool _canMoveDown;
    private readonly Func<InputEditorViewModel, Task> _test;
    private readonly byte _code;
    private readonly AsyncRelayCommand _testCommand;
    private readonly RelayCommand _toggleVisibilityCommand;
    private readonly RelayCommand _moveUpCommand;
    private readonly RelayCommand _moveDownCommand;

    /// <summary>Gets the DDC/CI input source code.</summary>
    public byte Code => _code;

    /// <summary>Gets a hexadecimal input source code string.</summary>
    public string CodeText => AppLimitsUi.FormatHex8Code(Code);

    /// <summary>Gets or sets the input source name.</summary>
    public string Name
    {
        get => _name;
        set => Set(ref _name, value, nameof(Name));
    }

    public bool IsShownInMainWindow
    {
        get => _isShownInMainWindow;
        set
        {
            // The dependent label and status are raised only when the value actually changes,
            // since both are derived from IsShownInMainWindow.
            if (!Set(ref _isShownInMainWindow, value, nameof(IsShownInMainWindow)))
            {
                return;
            }

            Raise(nameof(VisibilityActionLabel));
            Raise(nameof(VisibilityStatus));
        }
    }

    public bool IsIdleDimmingAllowed
    {
        get => _isIdleDimmingAllowed;
        set => Set(ref _isIdleDimmingAllowed, value, nameof(IsIdleDimmingAllowed));
    }

    public string VisibilityActionLabel => PrideRen.App.Views.Localization.LocalizedText.MainWindowShowHideButton(IsShownInMainWindow);

    public string VisibilityStatus => PrideRen.App.Views.Localization.LocalizedText.MainWindowInputVisibilityStatus(IsShownInMainWindow);

    public bool CanMoveUp => _canMoveUp;

    public bool CanMoveDown => _canMoveDown;

    public AsyncRelayCommand TestCommand => _testCommand;

    public RelayCommand ToggleVisibilityCommand => _toggleVisibilityCommand;

    public RelayCommand MoveUpCommand => _moveUpCommand;

    public RelayCommand MoveDownCommand => _moveDownCommand;

    /// <summary>Initializes a new instance of the InputEditorViewModel class.</summary>
    public InputEditorViewModel(
        InputSource source,
        bool isShownInMainWindow,
        bool isIdleDimmingAllowed,
        Func<InputEditorViewModel, Task> test,
        Action<InputEditorViewModel> moveUp,
        Action<InputEditorViewModel> moveDown)
    {
        _code = source.Code;
        _name = source.Name;
        _isShownInMainWindow = isShownInMainWindow;
        _isIdleDimmingAllowed = isIdleDimmingAllowed;
        _test = test;
        // The command passes this instance to the owner's test callback, so the owner knows which
        // input to try.
        _testCommand = new AsyncRelayCommand(() => _test(this));
        // Toggling visibility has no can-execute condition and is always available.
        _toggleVisibilityCommand = new RelayCommand(() => IsShownInMainWindow = !IsShownInMainWindow);
        // Move commands are gated by CanMoveUp and CanMoveDown, which start false until
        // UpdateMoveState sets them.
        _moveUpCommand = new RelayCommand(() => moveUp(this), () => CanMoveUp);
        _moveDownCommand = new RelayCommand(() => moveDown(this), () => CanMoveDown);
    }

    /// <summary>
    /// Each flag is compared separately, and notification plus can-execute refresh happen only for
    /// a flag that changed. For example, the first of three items gets (false, true): only the down
    /// command becomes enabled.
    /// </summary>
    internal void UpdateMoveState(bool canMoveUp, bool canMoveDown)
    {
        if (_canMoveUp != canMoveUp)
        {
            _canMoveUp = canMoveUp;
            Raise(nameof(CanMoveUp));
            MoveUpCommand.RaiseCanExecuteChanged();
        }

        // This early return skips only the down-flag work; the up flag has already been handled
        // above.
        if (_canMoveDown == canMoveDown)
        {
            return;
        }

        _canMoveDown = canMoveDown;
        Raise(nameof(CanMoveDown));
        MoveDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Name is editable text and is not localized here, so only the two computed visibility strings
    /// need raising.
    /// </summary>
    public void RefreshLocalization()
    {
        Raise(nameof(VisibilityActionLabel));
        Raise(nameof(VisibilityStatus));
    }
}

/// <summary>Represents localized per-monitor location choice.</summary>
public sealed record WindowPlacementDisplayChoice(string StableId, string Name, bool IsAvailable)
{
    /// <summary>
    /// An available display shows its name as is; a missing one has its name passed into the
    /// localized disconnected-display text.
    /// </summary>
    public string DisplayText =>
        IsAvailable
            ? Name
            : PrideRen.App.Views.Localization.LocalizedText.MainWindowDisconnectedDisplay(Name);
}
