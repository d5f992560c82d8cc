namespace NoahServerLib
{
    /// <summary>
    /// Fixed names and defaults of the server.
    /// </summary>
    public static class ServerPrefs
    {
        /// <summary>
        /// The name the service is installed, started and stopped under.
        /// </summary>
        public const string ServerServiceName = "NoahServerService";

        /// <summary>
        /// The REST port when the settings name none.
        /// </summary>
        public const ushort DefaultRestPortNumber = 8443;

        /// <summary>
        /// The server's key under HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string RegistryKey = @"SOFTWARE\HNPProduction\Noah_Server";
    }
}
