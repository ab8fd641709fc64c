// Test helper: System.Windows.Application, whose dispatcher the view models hand their UI work to, for Mono runs only.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
    }
}
