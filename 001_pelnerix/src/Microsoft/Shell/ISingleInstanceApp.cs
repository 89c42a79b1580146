using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

namespace Microsoft.Shell
{
    /// <summary>
    /// Interface which enables an application to respond to single instance requests.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Signals to the application that command line arguments are available.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        /// <returns>'True' if the signal was processed, otherwise 'false'.</returns>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
