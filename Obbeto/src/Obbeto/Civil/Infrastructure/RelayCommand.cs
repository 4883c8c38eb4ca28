/*
 * ICommand that forwards Execute and CanExecute to delegates given at construction. The
 * parameterless overload wraps its delegates, so both forms are stored as object-taking delegates.
 */
using System;
using System.Windows.Input;

namespace Obbeto.Civil.Infrastructure
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? (Func<object, bool>)null : (_ => canExecute())) { }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers attach straight to WPF's CommandManager.RequerySuggested. Re-evaluation
        /// therefore follows WPF's requery cycle, and this class never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no canExecute delegate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);
    }
}
