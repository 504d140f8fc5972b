/*
 * Synchronous ICommand that runs a delegate; CanExecute calls the supplied predicate each time,
 * and bound controls query it again only after RaiseCanExecuteChanged.
 */
using System.Windows.Input;

namespace CalraDex.Utils;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute();

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
