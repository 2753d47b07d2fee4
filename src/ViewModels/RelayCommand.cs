/*
 * Wraps a delegate pair as a WPF ICommand: Execute always calls the action, and CanExecute returns
 * true when no predicate was given. CanExecuteChanged hands subscribers to
 * CommandManager.RequerySuggested, so availability is re-queried whenever WPF raises that event.
 */
using System;
using System.Windows.Input;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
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
