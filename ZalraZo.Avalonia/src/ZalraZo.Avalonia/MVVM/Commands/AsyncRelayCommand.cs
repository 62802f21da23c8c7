/*
 * Runs an async delegate as an ICommand and refuses to start it again while an earlier run is in
 * progress. The busy flag is set before the await and cleared in a finally block, and
 * CanExecuteChanged is raised after each change so bound controls can update.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZalraZo.Avalonia.MVVM.Commands
{
    /// <summary>
    /// Asynchronous command; it reports CanExecute = false while its task runs so it cannot be started twice.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Func<object?, bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Wraps parameterless delegates; the command parameter is ignored.
        /// </summary>
        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            _execute = _ => execute();
            _canExecute = canExecute == null ? null : _ => canExecute();
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

        /// <summary>
        /// async void: an exception from the task is rethrown on the caller's synchronization
        /// context after the finally block has reset the flag.
        /// </summary>
        public async void Execute(object? parameter)
        {
            // Guards against a direct call that skipped CanExecute, including a call made while a
            // run is still in progress.
            if (!CanExecute(parameter))
                return;

            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute(parameter);
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
