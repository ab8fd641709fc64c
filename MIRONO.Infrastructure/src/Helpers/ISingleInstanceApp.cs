using System.Collections.Generic;
using System.Linq;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Interface to run single instance application based on IsSingleInstance helper tool.
    /// You can pass command line args from another instance to the main instance of the application.
    /// Server services (WCF) is highly recommended for inter-process communication. Remoting is also possible.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Signal to the main instance that other instance tried to run (with theirs command line args).
        /// You'll probably want to imlement command line arguments handling in this method.
        /// </summary>
        /// <param name="args">Another instance command line args</param>
        /// <returns></returns>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
