/*
 * Wraps a synchronous delegate as an ICommand; with no predicate, CanExecute is true. Execute
 * checks CanExecute again and does nothing when it is false. CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called, so the owner must call it whenever the predicate's inputs
 * change.
 */
using System;
using System.Windows.Input;

namespace ZalraZo.Avalonia.MVVM.Commands
{
    /// <summary>
    /// Synchronous command that forwards to a delegate taking the command parameter.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter)
        {
            if (CanExecute(parameter))
                _execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
