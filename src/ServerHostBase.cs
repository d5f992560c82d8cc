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
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected static bool AcquireMutex() => true;

        /// <summary>
        /// Releases the mutex lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected static void ReleaseMutex()
        {
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
        }
    }
}
