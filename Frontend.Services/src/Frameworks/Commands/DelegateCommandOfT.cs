/*
 * Wraps a typed action and an optional predicate as a WPF ICommand. The untyped command parameter
 * is cast to T before each of them is called.
 */
using System;
using System.Windows.Input;

namespace Frontend.Services.Frameworks.Commands
{
    /// <summary>
    /// A command that runs the given action with its parameter.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        /// <summary>
        /// When this is null, the command can always run.
        /// </summary>
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The cast throws when the parameter is not a T, or when it is null and T is a value
            // type.
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            // Execute does not check CanExecute first; that check is left to the caller.
            _execute((T)parameter);
        }
    }
}
