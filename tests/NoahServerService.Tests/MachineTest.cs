/*
 * Base for tests that change machine state: the server's config file in the common data folder,
 * the logs folder, netsh bindings and the registry. The constructor moves any existing
 * Noah.exe.config into a fresh temp folder and writes a new one from the shipped file. Dispose
 * deletes that file, moves the saved one back and removes the temp folder. The helpers read netsh
 * output, the event log files, whether a port listens, and non-public members. Tests run one at a
 * time because they all share one config file and the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoahServerService.Tests
{
    /// <summary>
    /// Each test gets a free port, an empty certificate folder and netsh state, and a Noah.exe.config
    /// in the common data folder made from the shipped configuration file; all go at its end.
    /// </summary>
    public abstract class MachineTest : IDisposable
    {
        protected static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HNPProduction", "Noah_Server");
        protected static readonly string LogsFolder = Path.Combine(DataFolder, "logs");
        /// <summary>
        /// ServerConfig.ConfigFile checks this path first, so a file written here takes the place
        /// of the shipped one beside the executable.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(DataFolder, "Noah.exe.config");

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each test instance gets its own
        /// folder.
        /// </summary>
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "noah-test-" + Guid.NewGuid().ToString("N"));
        protected readonly ushort Port = FreePort();
        protected string CertFolder => Path.Combine(Temp, "certs");

        protected MachineTest()
        {
            Directory.CreateDirectory(Temp);
            // The folder lies under Temp, so Dispose removes it along with everything else there.
            Environment.SetEnvironmentVariable("NETSH_STATE_DIR", Path.Combine(Temp, "netsh"));
            // An existing file is moved aside rather than overwritten, so Dispose can put it back.
            if (File.Exists(ConfigFile))
                File.Move(ConfigFile, Path.Combine(Temp, "Noah.exe.config"));
            WriteConfig();
        }

        /// <summary>
        /// Writes Noah.exe.config: the shipped file with this test's port and certificate folder.
        /// </summary>
        protected void WriteConfig(string mode = "PrivateCA", string friendlyName = "")
        {
            // Settings other than these four keep their shipped values. Each of the four keys must
            // be in the shipped file, or the indexer throws KeyNotFoundException, and a key that
            // appears twice makes ToDictionary throw.
            var config = XDocument.Load(typeof(Service).Assembly.Location + ".config");
            var settings = config.Root.Element("appSettings").Elements("add").ToDictionary(e => (string)e.Attribute("key"), e => e.Attribute("value"));
            settings["RestPortNumber"].Value = Port.ToString();
            settings["CertificateFolder"].Value = CertFolder;
            // ApplyTLSCertificate treats every mode other than PublicCA and BindPorts as the
            // private CA, so the default PrivateCA takes that path.
            settings["TLSCertificateMode"].Value = mode;
            settings["PublicCACertFriendlyName"].Value = friendlyName;
            // XDocument.Save needs the folder to exist.
            Directory.CreateDirectory(DataFolder);
            config.Save(ConfigFile);
        }

        public virtual void Dispose()
        {
            // The new file is deleted first because File.Move throws when the target already
            // exists.
            File.Delete(ConfigFile);
            if (File.Exists(Path.Combine(Temp, "Noah.exe.config")))
                File.Move(Path.Combine(Temp, "Noah.exe.config"), ConfigFile);
            Directory.Delete(Temp, true);
        }

        protected static ushort FreePort()
        {
            // Port 0 lets the system choose an unused loopback port; the listener is stopped so
            // that the server under test can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static bool IsListening(ushort port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // A refused connection throws SocketException, which counts as not listening.
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        protected static string Netsh(string arguments)
        {
            // The output is read to its end before WaitForExit, so a full output pipe cannot leave
            // both sides waiting.
            var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// The certificate hash that netsh has bound to the port, or null.
        /// </summary>
        protected string BoundHash()
        {
            return Netsh("http show sslcert").SplitBlocks()
                .Where(block => block.Contains($"0.0.0.0:{Port} "))
                .Select(block => block.Split('\n').Single(line => line.Contains("Certificate Hash")).Split(':')[1].Trim())
                .SingleOrDefault();
        }

        protected static string EventLogText()
        {
            // MONO_EVENTLOG_TYPE must read local: followed by a folder. The prefix is cut off, and
            // the .log files of that folder and all its subfolders are joined.
            return string.Join("\n", Directory.GetFiles(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        protected static object Call(Type type, string method, object target, params object[] args)
        {
            try
            {
                // Static methods take a null target, and a name with overloads makes GetMethod
                // throw AmbiguousMatchException. Rethrowing the inner exception lets tests see the
                // method's own exception.
                return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    internal static class TextExtensions
    {
        /// <summary>
        /// Carriage returns are removed first so that Windows line ends also split on blank lines;
        /// runs of blank lines leave no empty blocks.
        /// </summary>
        public static string[] SplitBlocks(this string text) => text.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
    }
}
