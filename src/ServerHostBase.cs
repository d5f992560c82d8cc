using System;
using System.Threading;

using NoahServerLib;

namespace NoahServerService
{
    /// <summary>
    /// Supports basic practice of creating ‘single instance’ lightweight Windows services in C# 
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "<Pending>")]
    public class ServerHostBase : IDisposable
    {
        /// <summary>
        /// The mutex is static so that there is a single instance lock per process, shared by every
        /// host object.
        /// </summary>
        private static Mutex serverHostMutex;

        /// <summary>
        /// This flag is static so it holds one hosting state for the whole process.
        /// </summary>
        private static bool serverHosting;

        /// <summary>
        /// Acquires only one instance across all user sessions.
        /// </summary>
        /// <returns>Whether the calling thread now holds the mutex.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected static bool AcquireMutex()
        {
            if (serverHostMutex == null)
            {
                serverHostMutex = new Mutex(false, @"Global" + ServerPrefs.ServerServiceName);
            }

            bool acquired;
            try
            {
                acquired = serverHostMutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The instance that held it ended without releasing it, and this thread holds it now.
                acquired = true;
            }
            serverHosting |= acquired;
            return acquired;
        }

        /// <summary>
        /// Releases the mutex lock. Must be called on the thread that acquired it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected static void ReleaseMutex()
        {
            if (serverHosting)
            {
                serverHosting = false;
                serverHostMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
            ReleaseMutex();
            GC.SuppressFinalize(this);
        }
    }
}
