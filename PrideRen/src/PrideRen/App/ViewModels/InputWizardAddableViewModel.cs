using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// One row in the wizard's "Other" list: an input source that can be added
/// to the wizard's rows through <see cref="AddCommand"/>.
/// </summary>
public sealed class InputWizardAddableViewModel
{
    private readonly byte code;
    private readonly string name;

    public InputWizardAddableViewModel(InputSource source, Action<InputSource> add)
    {
        this.code = source.Code;
        this.name = source.Name;
        // The lambda captures the whole source, so the callback receives the original InputSource
        // rather than one rebuilt from the code and name.
        this.AddCommand = new RelayCommand(() => add(source));
    }

    public byte Code => this.code;
    public string Name => this.name;

    /// <summary>
    /// Passes this row's source to the add callback.
    /// </summary>
    public RelayCommand AddCommand { get; }
}
