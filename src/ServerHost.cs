using System;

using log4net;
using Microsoft.Owin.Hosting;
using NoahServerCore;
using NoahServerLib;
using NoahServerRESTApi;

namespace NoahServerService
{
    /// <summary>
    /// ServerHost keeps its connector and REST server in fields, and disposing them is left to its
    /// own Dispose override.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "<Pending>")]
    public class ServerHost : ServerHostBase
    {
        private IServerConnector connector;

        /// <summary>
        /// Global indicator of mutex acquisition.
        /// </summary>
        public static bool MutexAquired;

        /// <summary>
        /// Sets to default port number if not set in settings.
        /// </summary>
        private static ushort portNumber;

        /// <summary>
        /// Base address.
        /// </summary>
        private static string baseAddress;

        /// <summary>
        /// Server for exposing REST APIs.
        /// </summary>
        private static IDisposable restAPIServer;

        /// <summary>
        /// The handle is whatever the service passes in, which is IntPtr.Zero when the process is
        /// started from the console with /debug.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ServerHost(IntPtr hService)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DoWork()
        {
        }

        /// <summary>
        /// Service calls this from OnStop and again at the end of a console run, so it can run more
        /// than once for one process.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void aquireMutexThread()
        {
        }
    }
}
