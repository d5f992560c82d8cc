using System.Diagnostics;
using System.Runtime.CompilerServices;

using NoahServerLib;

namespace NoahServerService
{
    /// <summary>
    /// EventLogger.
    /// </summary>
    internal class EventLogger
    {
        /// <summary>
        /// The Noah server event log
        /// </summary>
        private static EventLog noahServerEventLog;

        /// <summary>
        /// The Noah client event log
        /// </summary>
        private static EventLog noahClientEventLog;

        /// <summary>
        /// Creating an event source needs administrator rights, so the first use of this class
        /// under a lower-privileged account can throw a TypeInitializationException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static EventLogger()
        {
            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists("NoahServerUISource"))
            {
                EventLog.CreateEventSource("NoahServerUISource", "NoahServerUILog");
            }

            noahServerEventLog = new EventLog();
            noahServerEventLog.Source = "NoahServerUISource";

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists("Application"))
            {
                EventLog.CreateEventSource("Application", "NoahServerUILog");
            }

            // The client log writes under the Application source name and shares the same creation
            // check as the server log.
            noahClientEventLog = new EventLog();
            noahClientEventLog.Source = "Application";
        }

        /// <summary>
        /// Gets the Noah server event log
        /// </summary>
        /// <value>
        /// The Noah server event log
        /// </value>
        public static EventLog NoahServerEventLog
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => noahServerEventLog;
        }

        /// <summary>
        /// Gets the Noah client event log.
        /// </summary>
        /// <value>
        /// The Noah client event log.
        /// </value>
        public static EventLog NoahClientEventLog
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => noahClientEventLog;
        }
    }
}
