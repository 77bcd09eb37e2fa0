/*
 * ICommand that forwards Execute and CanExecute to delegates supplied at construction, so a view
 * model can expose commands without writing a class for each one. The command never raises its own
 * change event. WPF re-queries CanExecute whenever CommandManager suggests it, for example after
 * input or focus changes.
 */
using System;
using System.Windows.Input;

namespace TDPManager.MVVM
{
    class RelayCommand : ICommand
    {
        #region Fields

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        #endregion

        #region Constructors

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // execute is required, but canExecute may be null. In that case CanExecute returns
            // true for every parameter.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region ICommand Members

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        /// <summary>
        /// Subscribers are handed straight to the global CommandManager.RequerySuggested event
        /// instead of being stored here.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        #endregion
    }  
}
