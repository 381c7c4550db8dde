using PrideRen.Core.Models;
using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

/// <summary>
/// One entry in the wizard's Addable section. Presents an <see cref="InputSource"/>
/// that the user can add by clicking "Add".
/// </summary>
public sealed class InputWizardAddableViewModel
{
    /// <summary>
    /// Fields are copied once at construction; later changes to the source are not reflected in
    /// Code or Name.
    /// </summary>
    private readonly byte _code;
    private readonly string _name;
    private readonly RelayCommand _addCommand;

    public InputWizardAddableViewModel(InputSource source, Action<InputSource> add)
    {
        _code = source.Code;
        _name = source.Name;
        // Captures the whole source, so the callback receives the original InputSource rather than
        // only the copied code and name.
        _addCommand = new RelayCommand(() => add(source));
    }

    /// <summary>The input code.</summary>
    public byte Code => _code;

    /// <summary>Human-readable label (e.g. "HDMI 1").</summary>
    public string Name => _name;

    /// <summary>The "Add" button command.</summary>
    public RelayCommand AddCommand => _addCommand;
}
