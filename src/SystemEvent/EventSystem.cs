using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using NoahServerLib;
using NoahServerService;

namespace SystemEvent.Events
{
    /// <summary>
    /// Stops and starts the installed service through the service manager.
    /// </summary>
    public class EventSystem
    {
        public void StopService()
        {
            Control("Stop", service => service.Stop());
        }

        /// <summary>
        /// Starts the service <paramref name="seconds"/> seconds from now; returns at once.
        /// </summary>
        public void StartService(int seconds)
        {
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(delay => Control("Start", service => service.Start()));
        }

        private static void Control(string command, Action<ServiceController> control)
        {
            try
            {
                using (var service = new ServiceController(ServerPrefs.ServerServiceName))
                {
                    control(service);
                }
            }
            catch (Exception ex)
            {
                EventLogger.NoahServerEventLog.WriteEntry($"ServiceController {command} Error: " + ex);
            }
        }
    }
}
