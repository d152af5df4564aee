/*
 * Runs an asynchronous delegate as a WPF command that refuses to start again while an earlier run
 * is still awaiting. Execute and ExecuteAsync share the _isRunning flag, which CanExecute combines
 * with the optional predicate. Each change of that flag raises CanExecuteChanged so that bound
 * controls query again and disable or re-enable themselves.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IptvWpf.ViewModels;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A missing predicate counts as true, so without one only a run in progress blocks the
    /// command.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        await ExecuteAsync(parameter);
    }

    public async Task ExecuteAsync(object? parameter = null)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            _isRunning = true;
            RaiseCanExecuteChanged();
            await _execute(parameter);
        }
        finally
        {
            // The flag is reset in finally so that an exception from the delegate still re-enables
            // the command, and the exception then propagates to the caller of ExecuteAsync.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
