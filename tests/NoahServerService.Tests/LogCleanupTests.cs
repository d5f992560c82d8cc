/*
 * Checks that starting the service removes the logs of versions before 4.8 and sets the registry
 * flag Pre48LogsRemoved. Once the flag is set, later cleanups leave such logs alone, and logs
 * naming 4.8 or later are kept either way.
 */
using System.IO;
using Microsoft.Win32;
using NoahServerLib;
using Xunit;

namespace NoahServerService.Tests
{
    public class LogCleanupTests : MachineTest
    {
        public LogCleanupTests()
        {
            // Clearing the flag makes each test start as a fresh installation; the false argument
            // keeps DeleteValue from throwing when the value is not there.
            Registry.LocalMachine.CreateSubKey(ServerPrefs.RegistryKey).DeleteValue("Pre48LogsRemoved", false);
            Directory.CreateDirectory(LogsFolder);
        }

        private string OldLog(string name, string content)
        {
            string file = Path.Combine(LogsFolder, name);
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void ServiceStartRemovesTheLogsOfVersionsBefore48OncePerInstallation()
        {
            string old = OldLog("old.xml", "<log Version=4.7.2 />");

            var service = new Service();
            // OnStart, OnStop and CleanLogFiles are not public, so they are reached through Call.
            Call(typeof(Service), "OnStart", service, new object[] { new string[0] });
            Call(typeof(Service), "OnStop", service);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(Path.Combine(LogsFolder, "NoahServer.log")));
            Assert.True(CoreUtil.ServerSettings.Instance.Pre48LogsRemoved);

            // With the flag now set, a second cleanup must leave this pre-4.8 log in place.
            old = OldLog("old.xml", "<log Version=4.7.2 />");
            Call(typeof(Service), "CleanLogFiles", null);
            Assert.True(File.Exists(old));
            File.Delete(old);
        }

        [Fact]
        public void LogsOfVersion48AndLaterAreKept()
        {
            // Both files name only 4.8 or later, in two different formats, so the cleanup must
            // keep them and still set the flag.
            string[] logs = { OldLog("a.txt", "Version:4.8.1\nVersion:4.9"), OldLog("b.xml", "<version>4.9</version>") };

            Call(typeof(Service), "CleanLogFiles", null);

            Assert.True(File.Exists(logs[0]) && File.Exists(logs[1]));
            Assert.True(CoreUtil.ServerSettings.Instance.Pre48LogsRemoved);
            File.Delete(logs[0]);
            File.Delete(logs[1]);
        }
    }
}
