using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Threading;

using PRIVEVEX.Noah.CommonUtil;
using log4net;
using log4net.Config;
using NoahServerLib;

namespace NoahServerService
{
    /// <summary>
    /// Summary description for Service.
    /// </summary>
    [SuppressMessage("Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "<Pending>")]
    public class Service : ServiceBase
    {
        private Container components;

        private static ServerHost serverHost;

        /// <summary>
        /// The field order and the int sizes must stay exactly as they are, because this struct is
        /// passed by reference to the native SetServiceStatus call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int serviceType;
            public int currentState;
            public int controlsAccepted;
            public int win32ExitCode;
            public int serviceSpecificExitCode;
            public int checkPoint;
            public int waitHint;
        };

        /// <summary>
        /// These values are the numeric service states that the service manager accepts in
        /// currentState.
        /// </summary>
        public enum State
        {
            SERVICE_STOPPED = 1,
            SERVICE_START_PENDING = 2,
            SERVICE_STOP_PENDING = 3,
            SERVICE_RUNNING = 4,
            SERVICE_CONTINUE_PENDING = 5,
            SERVICE_PAUSE_PENDING = 6,
            SERVICE_PAUSED = 7,
        };

        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus")]
        private static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Service()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // Both flags must be set before the service starts, or the OnPowerEvent and
            // OnSessionChange overrides are never called.
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Loads the configuration file.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SuppressMessage("Usage", "CA2000:Dispose objects before losing scope", Justification = "<Pending>")]
        internal static void LoadConfigFile()
        {
            try
            {
                FileInfo fiProgCfg = NoahServerCore.ServerConfig.ConfigFile();

                // When neither file exists, logging and settings stay at their defaults and no
                // error is reported.
                if (fiProgCfg.Exists)
                {
                    // log4net watches this file, so changes to its logging section take effect
                    // without a restart.
                    XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(), fiProgCfg);

                    //
                    // Tell the app domain were our configuration file is
                    //
                    AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", fiProgCfg.FullName);


                    //
                    // Force a reload of a changed configuration file.
                    // Note when JIT is used a compiled referenced assemblies that use
                    // configuration settings are not re-evaluated.
                    //

                    //
                    // First fetch the private nested enum of the init states:
                    // System.Configuration.ConfigurationManager.InitState
                    //
                    FieldInfo[] fiItems = null;
                    // This reaches into framework internals by reflection, so every lookup can
                    // return null on another runtime, and each result is checked before use.
                    Type t = typeof(System.Configuration.ConfigurationManager).GetNestedType("InitState", BindingFlags.NonPublic);
                    if (t != null)
                    {
                        fiItems = t.GetFields();
                    }

                    //
                    // Now fetch the configuration file paths from Configuration Manager
                    //
                    FieldInfo fiInit = typeof(System.Configuration.ConfigurationManager).GetField("s_initState", BindingFlags.NonPublic | BindingFlags.Static);
                    FieldInfo fiSet = typeof(System.Configuration.ConfigurationManager).GetField("s_configSystem", BindingFlags.NonPublic | BindingFlags.Static);

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    if ((fiInit != null) && (fiSet != null) && (fiItems != null))
                    {
                        // The init state is set to the second field of InitState (NotStarted, after
                        // value__) and the config system is cleared, so the next access re-reads the
                        // file set in APP_CONFIG_FILE.
                        fiInit.SetValue(null, fiItems[1].GetValue(null));
                        fiSet.SetValue(null, null);
                    }
                    //
                    // Now Reload ConfigurationManager Settings
                    //
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // Reading a section forces the configuration system to load again right away
                    // instead of on some later first use.
                    ConfigurationManager.GetSection("system.net/mailSettings/smtp");
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                }

            }

            catch (Exception e)
            {
                // A failure is only traced, so the service keeps starting on whatever
                // configuration was already loaded.
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// For .Net UnhandleException
        /// It catches master errors related to thread and appdomain level exceptions.
        /// </summary>
        /// <param name="sender">The object that represents the sender of the event.</param>
        /// <param name="args">The argument providing data for the System.UnhandledExceptionEventHandler event.</param>
        [HandleProcessCorruptedStateExceptions]
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Specifically requested for deugging.")]
        [SecurityCritical]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The cast assumes that the thrown object is an Exception.
            Exception ex = (Exception)args.ExceptionObject;

            // This runs before the process ends, so the file log is the only trace of the crash.
            AppLogSource.log.Fatal("UnhandledException:\n" + ex.ToString());  // Log to File
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="searchText">The search text.</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        private static bool GetVersion(string fileName, string searchText)
        {
            string strLine;
            string ver = "";

            try
            {
                using (StreamReader reader = new StreamReader(fileName))
                {
                    // Only the first matching line counts, and it returns true when its version is
                    // below 4.8.
                    while ((strLine = reader.ReadLine()) != null)
                    {
                        if (strLine.Contains(searchText))
                        {
                            var index = strLine.IndexOf(searchText);
                            // This takes exactly three characters after the marker, for example
                            // "4.7" from "Version=4.7.1". Fewer than three characters after the
                            // marker throws, and that exception is logged and rethrown.
                            ver = strLine.Substring(index + searchText.Length, 3);
                            // An ordinal string comparison is used here, so "4.10" would read as
                            // "4.1" and count as older.
                            if (string.Compare(ver, "4.8") < 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                AppLogSource.log.ErrorFormat("GetVersion: {0}", exception);
                throw;
            }

            return false;
        }

        /// <summary>
        /// Versions the lt48.
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool VersionLT48()
        {
            // This is the same ProgramData root as the config file, with a logs subfolder added.
            string fileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HNPProduction", "Noah_Server", "logs");
            var filter = new Tuple<string, string>[]
            {
                Tuple.Create("Version=", "*.xml"),
                Tuple.Create("Version:", "*.txt"),
                Tuple.Create("<version>", "*.xml")
            };

            var di = new DirectoryInfo(fileDirectory);
            // The checks run in the order listed and stop at the first file that reports an older
            // version. A missing logs folder makes GetFiles throw.
            foreach (var tuple in filter)
            {
                FileInfo[] files = di.GetFiles(tuple.Item2);
                foreach (var file in files)
                {
                    if (GetVersion(file.FullName, tuple.Item1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cleans the log files.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        private static void CleanLogFiles()
        {
            try
            {
                // The setting stores that the cleanup has been done, so the scan runs at most once
                // per installation.
                if (!CoreUtil.ServerSettings.Instance.Pre48LogsRemoved)
                {
                    if (VersionLT48())
                    {
                        Util.CleanLogDir(string.Empty);   // ROOT logs folder
                        if (AppLogSource.log.IsDebugEnabled)
                        {
                            AppLogSource.log.DebugFormat("CleanLogFiles: old log files removed");
                        }
                    }
                    // The flag is set even when no old log was found, but not when the scan or the
                    // cleanup throws, so a failed attempt is tried again on the next start.
                    CoreUtil.ServerSettings.Instance.Pre48LogsRemoved = true;
                }
            }
            catch (Exception ex)
            {
                AppLogSource.log.ErrorFormat("CleanLogFiles: {0}", ex);
            }
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;

            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            // With /debug the host runs in the console, skips the service manager and log cleanup,
            // and runs until Enter is pressed.
            if ((args.Length > 0) && args[0].ToLower(CultureInfo.InvariantCulture) == "/debug")
            {
                Console.WriteLine("Starting as debug process...");
                try
                {
                    // The configuration must be loaded before the host is built, because the host
                    // reads settings and logging from it.
                    LoadConfigFile();  //  Do not remove

                    serverHost = new ServerHost(IntPtr.Zero);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                // Enter is waited for even when start-up fails, so the exception output stays
                // visible on the screen.
                Console.ReadLine();
                if (serverHost != null)
                {
                    serverHost.Dispose();
                }

                return;
            }

            ServiceBase[] servicesToRun = new ServiceBase[] { new Service() };

            ServiceBase.Run(servicesToRun);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = ServerPrefs.ServerServiceName;
        }

        [SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "<Pending>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void StopService()
        {
            // Stop runs on a separate thread, because a stop request made from inside OnStart
            // would otherwise have to wait for OnStart to return.
            Thread stopThread = new Thread(new ThreadStart(StopThread));
            stopThread.Start();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void StopThread()
        {
            // Failures go to the event log as "ServiceController Stop Error".
            new SystemEvent.Events.EventSystem().StopService();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnStart(string[] args)
        {
            try
            {
                // Report To the SCM that we are about to start (will wait for a hint)
                if (this.ServiceHandle != IntPtr.Zero)
                {
                    // The wait hint of 240000 ms gives four minutes before the service manager
                    // treats the start as hung. Controls accepted is 0, so no stop request can
                    // arrive during start-up.
                    SetServiceStatus(
                        this.ServiceHandle, State.SERVICE_START_PENDING, 0, 240000, 1);
                }

                // The configuration must be loaded before the log cleanup and host creation,
                // because both read settings and logs from it.
                LoadConfigFile();  //  Do not remove

                CleanLogFiles();

                serverHost = new ServerHost(ServiceHandle);
                // A zero controls-accepted value in this report may replace the controls that
                // ServiceBase reported for the running service.
                if (this.ServiceHandle != IntPtr.Zero) SetServiceStatus(this.ServiceHandle, State.SERVICE_RUNNING, 0, 0, 1);  // We are fine we are running now! NOT particularly need to report at start, but it could be used later
            }
            catch (Exception ex)
            {
                // If the mutex was never acquired, the error is treated as a second instance.
                if (!ServerHost.MutexAquired)
                {
                    //fallback to manual for now - no double instances allowed
                    EventLogger.NoahServerEventLog.WriteEntry("Server already Running!", EventLogEntryType.Error);
                }
                else
                {
                    string innerException = "";
                    if (ex.InnerException != null)
                    {
                        innerException = ex.InnerException.ToString();
                    }
                    EventLogger.NoahServerEventLog.WriteEntry(ex + "; inner exception is: " + innerException, EventLogEntryType.Error);
                }

                // A stop request is made on another thread, and the host is also torn down here
                // right away.
                StopService();
                OnStop();
            }
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnStop()
        {
            if (AppLogSource.log.IsDebugEnabled)
            {
                AppLogSource.log.DebugFormat("OnStop");
            }

            if (serverHost != null)
            {
                serverHost.Dispose();
            }

            if (AppLogSource.log.IsDebugEnabled)
            {
                AppLogSource.log.DebugFormat("OnStop Done");
            }

            // Setting the host to null stops a later OnStop from disposing the same host again.
            serverHost = null;
        }

        /// <summary>
        /// Handles the power event.
        /// </summary>
        /// <param name="powerStatus">The power status.</param>
        /// <returns></returns>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                AppLogSource.log.DebugFormat("Service OnPowerEvent Reason={0}", powerStatus.ToString());
            }
            catch (Exception ex)
            {
                AppLogSource.log.ErrorFormat("Service OnPowerEvent: {0}", ex);
            }

            // The event is only logged, and the base result decides whether the power request is
            // accepted.
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// When implemented in a derived class, executes when the Service Control Manager (SCM) passes a SessionChangeDescription object that describes a change in the computer's session status. Specifies actions to take when a session change event occurs.
        /// </summary>
        /// <param name="ChangeDescription">A structure that identifies the change in the session’s state.</param>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnSessionChange(SessionChangeDescription ChangeDescription)
        {
            try
            {
                if (AppLogSource.log.IsDebugEnabled)
                {
                    AppLogSource.log.DebugFormat("Service OnSessionChange Reason={0}", ChangeDescription.Reason);
                }
            }
            catch (Exception ex)
            {
                AppLogSource.log.ErrorFormat("Service OnSessionChange: {0}", ex);
            }
        }

        /// <summary>
        /// Sets the service status.
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <param name="state">The state.</param>
        /// <param name="waitHint">The wait hint.</param>
        /// <param name="checkPoint">The check point.</param>
        /// <returns></returns>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool SetServiceStatus(IntPtr handle, State state, ServiceControllerStatus scc, int waitHint, int checkPoint)
        {
            try
            {
                SERVICE_STATUS serviceStatus = new SERVICE_STATUS();
                serviceStatus.currentState = (int)state;
                // The value 0x10 is SERVICE_WIN32_OWN_PROCESS, which matches a process that hosts
                // only this one service.
                serviceStatus.serviceType = 0x00000010;   // SERVICE_WIN32_OWN_PROCESS
                serviceStatus.controlsAccepted = (int)scc;
                serviceStatus.win32ExitCode = 0;
                serviceStatus.serviceSpecificExitCode = 0;
                serviceStatus.checkPoint = checkPoint;
                serviceStatus.waitHint = waitHint;
                // The native call's return value is discarded, so true means only that no managed
                // exception was thrown.
                SetServiceStatus(handle, ref serviceStatus);
                return true;
            }
            catch (Exception exception)
            {
                Trace.WriteLine("SetServiceStatusException Occured! " + exception.Message);
            }
            return false;
        }
    }
}
