/*
 * ICommand built from delegates. Without a predicate it is always executable, and
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called, as MainViewModel does after
 * state changes.
 */
using System.Windows.Input;

namespace IptvWpf.ViewModels;

public sealed class RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return canExecute?.Invoke(parameter) ?? true;
    }

    public void Execute(object? parameter)
    {
        execute(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
