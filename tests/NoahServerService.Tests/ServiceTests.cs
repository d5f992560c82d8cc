/*
 * Runs the service entry points inside the test process. Main is run with /debug while the console
 * streams are redirected, and OnStart, OnStop and the unhandled-exception handler are invoked
 * through the inherited Call helper. Afterwards the tests read the log files and the event log to
 * see what was reported. The installer test only inspects the configured installers and installs
 * nothing.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using Xunit;

namespace NoahServerService.Tests
{
    public class ServiceTests : MachineTest
    {
        private static string LogText()
        {
            // Joins the text of every file in the logs folder. FileShare.ReadWrite lets a file be
            // read while the logger still has it open for writing.
            return string.Join("\n", Directory.GetFiles(LogsFolder).Select(file =>
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }));
        }

        /// <summary>
        /// Console input whose Enter comes after <paramref name="whileRunning"/> has run.
        /// </summary>
        private class EnterAfter : StringReader
        {
            private readonly Action whileRunning;
            public EnterAfter(Action whileRunning) : base("") { this.whileRunning = whileRunning; }
            /// <summary>
            /// Main blocks on ReadLine, so the action runs while the server is up. Returning an
            /// empty line then acts as the Enter that ends Main.
            /// </summary>
            public override string ReadLine() { whileRunning(); return ""; }
        }

        /// <summary>
        /// Swaps in the fake console streams and restores the originals in finally, so later tests
        /// get the real console back even if Main throws. Returns everything Main printed.
        /// </summary>
        private string RunConsole(Action whileRunning)
        {
            var output = new StringWriter();
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            Console.SetIn(new EnterAfter(whileRunning));
            Console.SetOut(output);
            try
            {
                // Invokes Main by name with the single argument "/debug"; Main is static, so no
                // instance is passed.
                Call(typeof(Service), "Main", null, new object[] { new[] { "/debug" } });
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        [Fact]
        public void ConsoleStartServesThePortOfTheDataFolderConfigUntilEnter()
        {
            bool listening = false;
            // Listening is sampled inside ReadLine, the one moment when the server is known to be
            // running.
            string output = RunConsole(() => listening = IsListening(Port));

            Assert.StartsWith("Starting as debug process...", output);
            Assert.True(listening);
            // Once Enter is read, Main must have closed the listener.
            Assert.False(IsListening(Port));
            Assert.Contains($"REST server started on https://*:{Port}/", LogText());
        }

        [Fact]
        public void ConsoleStartFailureIsPrintedAndEnterStillEnds()
        {
            // Holding the port before Main runs makes the server start fail. The output must then
            // name SocketException, and Main must still return when Enter is read.
            var taken = new TcpListener(IPAddress.Any, Port);
            taken.Start();
            try
            {
                string output = RunConsole(() => { });
                Assert.Contains("SocketException", output);
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void ServiceStartServesAndStopFreesThePort()
        {
            var service = new Service();
            Call(typeof(Service), "OnStart", service, new object[] { new string[0] });
            Assert.True(IsListening(Port));

            Call(typeof(Service), "OnStop", service);
            Assert.False(IsListening(Port));
        }

        [Fact]
        public void ServiceStartWhileAnotherHostRunsIsLoggedAsAlreadyRunning()
        {
            // Loads the configuration, then creates a host so that OnStart runs while that host
            // holds the single-instance mutex.
            Service.LoadConfigFile();
            using (new ServerHost(IntPtr.Zero))
            {
                // OnStart must record this case instead of throwing past the using block, which
                // leaves "Server already Running!" in the event log.
                Call(typeof(Service), "OnStart", new Service(), new object[] { new string[0] });
            }
            Assert.Contains("Server already Running!", EventLogText());
        }

        [Fact]
        public void UnhandledExceptionsAreLoggedAsFatal()
        {
            Service.LoadConfigFile();
            // Calls the handler directly with a terminating exception; the log must hold a FATAL
            // line followed by the exception type and message.
            Call(typeof(Service), "UnhandledExceptionHandler", null, null, new UnhandledExceptionEventArgs(new InvalidOperationException("crash 42"), true));

            Assert.Contains("FATAL NoahServer - UnhandledException:\nSystem.InvalidOperationException: crash 42", LogText());
        }

        [Fact]
        public void InstallerInstallsTheServiceAsLocalSystemStartingAutomatically()
        {
            // Reads the child installers of the project installer; nothing is installed on the
            // machine.
            var installers = new Installer().Installers.Cast<System.Configuration.Install.Installer>().ToList();

            var service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("NoahServerService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
