using Microsoft.Win32;

namespace NoahServerLib
{
    public static class CoreUtil
    {
        /// <summary>
        /// Server state kept in the registry, under <see cref="ServerPrefs.RegistryKey"/>, across restarts.
        /// </summary>
        public class ServerSettings
        {
            public static readonly ServerSettings Instance = new ServerSettings();

            /// <summary>
            /// Whether the log files of versions before 4.8 have been looked for and removed.
            /// </summary>
            public bool Pre48LogsRemoved
            {
                get
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(ServerPrefs.RegistryKey))
                    {
                        return (int)(key?.GetValue(nameof(Pre48LogsRemoved)) ?? 0) != 0;
                    }
                }
                set
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(ServerPrefs.RegistryKey))
                    {
                        key.SetValue(nameof(Pre48LogsRemoved), value ? 1 : 0);
                    }
                }
            }
        }
    }
}
