using System;
using System.Threading;

using Common.Sys;
using log4net;
using Microsoft.Owin.Hosting;
using NoahServerCore;
using NoahServerLib;
using NoahServerRESTApi;
using NoahServerService.TLS;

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

        private static readonly ILog log = LogManager.GetLogger(typeof(ServerHost));

        /// <summary>
        /// Set by the mutex thread once it has tried to take the mutex.
        /// </summary>
        private static readonly AutoResetEvent mutexTried = new AutoResetEvent(false);

        /// <summary>
        /// Tells the mutex thread to release the mutex.
        /// </summary>
        private static readonly AutoResetEvent releaseMutexRequested = new AutoResetEvent(false);

        /// <summary>
        /// The thread that holds the mutex for this host.
        /// </summary>
        private readonly Thread mutexThread;

        /// <summary>
        /// The handle is whatever the service passes in, which is IntPtr.Zero when the process is
        /// started from the console with /debug.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ServerHost(IntPtr hService)
        {
            mutexThread = new Thread(aquireMutexThread) { IsBackground = true, Name = "ServerHostMutex" };
            mutexThread.Start();
            mutexTried.WaitOne();
            if (!MutexAquired)
            {
                throw new InvalidOperationException("Another server instance is running.");
            }

            try
            {
                portNumber = ushort.TryParse(ServerConfig.Get("RestPortNumber"), out ushort port) ? port : ServerPrefs.DefaultRestPortNumber;
                baseAddress = $"https://*:{portNumber}/";
                TLSCertificate.ApplyTLSCertificate(portNumber, 0);

                BothServers.Join(DoWork, StopRestAPIServer, () => restAPIServer != null);
                DoWork();
                log.Info($"REST server started on {baseAddress}");
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Starts the REST server.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DoWork()
        {
            restAPIServer = WebApp.Start<Startup>(baseAddress);
        }

        private static void StopRestAPIServer()
        {
            restAPIServer?.Dispose();
            restAPIServer = null;
        }

        /// <summary>
        /// Service calls this from OnStop and again at the end of a console run, so it can run more
        /// than once for one process.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            StopRestAPIServer();
            TLSCertificate.StopRenewalTimer();
            if (mutexThread.IsAlive)
            {
                releaseMutexRequested.Set();
                mutexThread.Join();
            }
            base.Dispose();
        }

        /// <summary>
        /// Takes the mutex, and holds it until the host is disposed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void aquireMutexThread()
        {
            bool acquired = AcquireMutex();
            MutexAquired = acquired;
            mutexTried.Set();
            if (acquired)
            {
                releaseMutexRequested.WaitOne();
                ReleaseMutex();
            }
        }
    }
}
