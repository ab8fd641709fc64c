// Test helper: System.Windows.Application, whose dispatcher the view models hand their UI work to and whose main window owns the dialogs, for Mono runs only.
using System.Reflection;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public Application()
        {
            // Mono's DispatcherObject does not take the dispatcher of the thread that makes it.
            typeof(DispatcherObject).GetField("base_thread", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(this, Thread.CurrentThread);
            _ = Dispatcher.CurrentDispatcher;
            Current = this;
        }

        public static Application Current { get; private set; }

        public Window MainWindow { get; set; }

        /// <summary>The program's assembly, which a page starts anew before it shuts the program down: the tests start the program anew themselves.</summary>
        public static Assembly ResourceAssembly => throw new NotSupportedException("The tests start the program anew themselves.");

        public void Shutdown() { }

        /// <summary>The program's resources: the parts' dictionaries are merged here (not read under Mono).</summary>
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
    }
}
