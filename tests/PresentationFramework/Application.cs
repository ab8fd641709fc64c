// Test helper: the WPF application whose dispatcher the view models post their screen work to (ViewModelBase.BeginInvoke), for Mono runs only.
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
