/*
 * One button per input source. Its command passes the button itself to the owner's select
 * callback, and the owner pushes the active and pending state back through SetState. Only the
 * active flag changes the label and the hint text.
 */
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed class InputSourceButtonViewModel : Mvvm.ObservableObject
{
    private bool isActive;
    private bool isPending;

    public InputSourceButtonViewModel(
        InputSource source,
        Action<InputSourceButtonViewModel> select)
    {
        Code = source.Code;
        Name = source.Name;
        SelectCommand = new RelayCommand(() => select(this));
    }

    public byte Code { get; }
    public string Name { get; }
    public string DisplayLabel => IsActive ? StringTable.ActiveInputSourcePrefix + Name : Name;

    public string AvailabilityHint => IsActive
        ? Name + StringTable.Selected
        : StringTable.SwitchToInputSourcePrefix + Name + StringTable.InputSourceExit;

    public bool IsActive
    {
        get => isActive;
        private set
        {
            // The derived texts are raised only on a real change of IsActive.
            if (!Set(ref isActive, value, nameof(IsActive)))
            {
                return;
            }

            Raise(nameof(DisplayLabel));
            Raise(nameof(AvailabilityHint));
        }
    }

    public bool IsPending
    {
        get => isPending;
        private set => Set(ref isPending, value, nameof(IsPending));
    }

    public RelayCommand SelectCommand { get; }

    /// <summary>
    /// Sets both flags in one call. Each setter raises its own notifications only if its value
    /// changed.
    /// </summary>
    public void SetState(bool active, bool pending)
    {
        IsActive = active;
        IsPending = pending;
    }

    /// <summary>
    /// Re-raises the two texts without touching any state, for callers that need the strings read
    /// again.
    /// </summary>
    internal void RaiseStateChanged()
    {
        Raise(nameof(DisplayLabel));
        Raise(nameof(AvailabilityHint));
    }
}
