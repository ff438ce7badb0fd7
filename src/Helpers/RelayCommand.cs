/*
 * Wraps a delegate as an ICommand for binding; the command parameter goes straight to the
 * delegate, and a null delegate fails only when executed.
 */
using System.Windows.Input;

namespace Lanvatro.Helpers;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    // Always executable, so the event is never raised.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
