/*
 * Adapts delegates to WPF's ICommand: Execute forwards the parameter to the action, CanExecute
 * asks the optional predicate, and CanExecuteChanged handlers are attached to
 * CommandManager.RequerySuggested, so WPF re-queries commands on its own.
 */
using System;
using System.Windows.Input;

namespace ViewImageKing360
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command can always execute.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
