/*
 * Wraps a synchronous action as an ICommand. With no predicate, CanExecute is always true, and
 * Execute runs the action without asking CanExecute.
 */
using System.Windows.Input;

namespace PrideRen.App.Mvvm;

/// <summary>
/// A command that runs an action; CanExecute asks the optional predicate.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();

    /// <summary>
    /// CanExecuteChanged fires only when the owner calls this, so a changed predicate result is not
    /// seen until then.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
