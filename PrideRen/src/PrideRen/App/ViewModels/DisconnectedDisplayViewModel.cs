/*
 * Represents a display that is no longer connected, keeping its fixed identifiers and a forget
 * command built from delegates the caller supplies. Callers call RefreshForgetState when the
 * canForget condition may have changed, so bound controls check it again.
 */
using System;
using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

public sealed class DisconnectedDisplayViewModel : ObservableObject
{
    private readonly RelayCommand _forgetCommand;

    public string StableId { get; }

    public string DisplayName { get; }

    public string DisplayLabel { get; }

    /// <summary>
    /// Built from DisplayName and StableId each time it is read, so it is never cached.
    /// </summary>
    public string ForgetActionLabel => AppLocalization.Localizer.Format("Forget {0} ({1})", new object[] { DisplayName, StableId });

    public RelayCommand ForgetCommand => _forgetCommand;

    public DisconnectedDisplayViewModel(
        string stableId,
        string displayName,
        string displayLabel,
        Func<bool> canForget,
        Action forget)
    {
        StableId = stableId;
        DisplayName = displayName;
        DisplayLabel = displayLabel;
        _forgetCommand = new RelayCommand(forget, canForget);
    }

    internal void RefreshForgetState()
    {
        ForgetCommand.RaiseCanExecuteChanged();
    }

    internal void NotifyForgetLabelChanged()
    {
        Raise(nameof(DisplayLabel));
    }
}
