/*
 * Wraps a pair of delegates as a WPF command: Execute runs the action only when CanExecute passes,
 * and with no predicate the command is always enabled. Bound controls re-query CanExecute only
 * after the owner calls RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace Agilent.MassSpectrometry.Compliance
{
   public class AuditCommand : ICommand
   {
      readonly Predicate<object> m_canExecute;
      readonly Action<object> m_execute;

      public AuditCommand(Action<object> execute, Predicate<object> canExecute)
      {
         m_canExecute = canExecute;
         m_execute = execute;
      }

      public AuditCommand(Action<object> execute)
          : this(execute, null)
      {
      }

      public event EventHandler CanExecuteChanged;

      public bool CanExecute(object parameter)
      {
         return m_canExecute == null || m_canExecute(parameter);
      }

      public void Execute(object parameter)
      {
         // Guards against direct calls that bypass the bound control's enabled state.
         if (!CanExecute(parameter)) return;

         m_execute(parameter);
      }

      public void RaiseCanExecuteChanged()
      {
         if (CanExecuteChanged != null)
         {
            CanExecuteChanged(this, EventArgs.Empty);
         }
      }
   }
}
