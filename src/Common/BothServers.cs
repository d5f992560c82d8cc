using System;

namespace Common.Sys
{
    /// <summary>
    /// The servers of the host (the REST server, and the SignalR server where one runs) as the
    /// host joined them: their state, and stopping and starting them again.
    /// </summary>
    public class BothServers
    {
        private static Action startServers;
        private static Action stopServers;
        private static Func<bool> serversStarted;

        /// <summary>
        /// Called by the host with the way to start, stop and look at its servers.
        /// </summary>
        public static void Join(Action start, Action stop, Func<bool> started)
        {
            startServers = start;
            stopServers = stop;
            serversStarted = started;
        }

        public static BothServers Status() => new BothServers();

        public bool Started => serversStarted();

        public void Stop() => stopServers();

        /// <summary>
        /// Stops the servers if they run, and starts them.
        /// </summary>
        public void Restart()
        {
            stopServers();
            startServers();
        }
    }
}
