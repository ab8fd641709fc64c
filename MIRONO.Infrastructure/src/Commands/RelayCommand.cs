using System;
using System.Windows.Input;

namespace MIRONO.Infrastructure.Commands
{
    /// <summary>
    /// A command over an execute delegate and an optional can-execute delegate, both taking the
    /// command parameter.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The name most callers use for RaiseCanExecuteChanged.
        /// </summary>
        public void OnCanExecuteChanged()
        {
            RaiseCanExecuteChanged();
        }
    }
}
