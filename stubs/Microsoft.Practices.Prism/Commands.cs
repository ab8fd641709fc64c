// Stand-in for Prism 4's Microsoft.Practices.Prism.Commands: delegate and composite commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null) { }

        /// <summary>
        /// This stub accepts a null canExecuteMethod and treats it as always executable, whereas
        /// Prism 4 throws ArgumentNullException for it.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            this.canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(T parameter) => canExecuteMethod == null || canExecuteMethod(parameter);

        public void Execute(T parameter) => executeMethod(parameter);

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter == null ? default(T) : (T)parameter);

        void ICommand.Execute(object parameter) => Execute(parameter == null ? default(T) : (T)parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action executeMethod) : this(executeMethod, null) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), canExecuteMethod == null ? (Func<object, bool>)null : o => canExecuteMethod())
        {
        }

        public bool CanExecute() => CanExecute(null);

        public void Execute() => Execute(null);
    }

    public class CompositeCommand : ICommand
    {
        private readonly List<ICommand> commands = new List<ICommand>();

        public event EventHandler CanExecuteChanged;

        public IList<ICommand> RegisteredCommands => commands.ToList();

        public void RegisterCommand(ICommand command)
        {
            // Unlike Prism, this stub does not reject registering the composite in itself or
            // registering the same command twice, and it does not raise CanExecuteChanged after
            // registering.
            commands.Add(command);
            command.CanExecuteChanged += (s, e) => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The CanExecuteChanged handler attached at registration stays hooked here, so a removed
        /// command still raises the composite's event; Prism detaches it and raises
        /// CanExecuteChanged.
        /// </summary>
        public void UnregisterCommand(ICommand command) => commands.Remove(command);

        public bool CanExecute(object parameter) => commands.Count > 0 && commands.All(c => c.CanExecute(parameter));

        public void Execute(object parameter)
        {
            foreach (ICommand command in commands.ToList()) command.Execute(parameter);
        }
    }
}

namespace Microsoft.Practices.Prism
{
    using System.Collections.Generic;

    public static class CollectionExtensions
    {
        public static ICollection<T> AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items) collection.Add(item);
            return collection;
        }
    }
}
