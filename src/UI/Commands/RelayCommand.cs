/*
 * Two ICommand implementations wrap delegates for binding: one runs an Action synchronously, and
 * the other awaits a Task and refuses new runs while one is in progress. Both hook
 * CanExecuteChanged to CommandManager.RequerySuggested, so WPF re-asks CanExecute when it
 * requeries, not when the predicate's inputs change.
 */
using System;
using System.Windows.Input;

namespace XPlanner.UI.Commands
{
    /// <summary>
    /// Simple synchronous command implementation.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute) : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a predicate the command is always enabled; the parameter is ignored.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();
    }

    /// <summary>
    /// Async command with guard against concurrent execution.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<System.Threading.Tasks.Task> _execute;
        private readonly Func<bool> _canExecute;
        /// <summary>
        /// True only while a run is in flight, and CanExecute returns false then. Execute itself
        /// does not test this flag.
        /// </summary>
        private bool _isExecuting;

        public AsyncRelayCommand(Func<System.Threading.Tasks.Task> execute) : this(execute, null)
        {
        }

        public AsyncRelayCommand(Func<System.Threading.Tasks.Task> execute, Func<bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
            => !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// Exceptions from the task are caught and written to the Rhino command line, so they never
        /// reach the caller, and finally clears the busy flag after both success and failure.
        /// </summary>
        public async void Execute(object parameter)
        {
            _isExecuting = true;
            try
            {
                await _execute();
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"[XPlanner] Async command error: {ex}");
            }
            finally
            {
                _isExecuting = false;
            }
        }
    }
}
