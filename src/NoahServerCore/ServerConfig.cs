using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace NoahServerCore
{
    /// <summary>
    /// The server's settings: the appSettings of the configuration file that Service.LoadConfigFile loads.
    /// </summary>
    public static class ServerConfig
    {
        /// <summary>
        /// The configuration file of the server, for its logging and its settings alike.
        /// </summary>
        public static FileInfo ConfigFile()
        {
            string exePath = Assembly.GetExecutingAssembly().Location + ".config";
            // The format has only one placeholder, so the second argument is ignored and the
            // file name is always Noah.exe.config under the CommonApplicationData folder.
            string programDataConf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("HNPProduction{0}Noah_Server{0}Noah.exe.config", Path.DirectorySeparatorChar, Path.GetFileName(exePath)));

            FileInfo fiProgCfg = new FileInfo(programDataConf);
            // A config file in the common data folder takes priority, and the config file
            // beside the executable is used only when it is missing.
            if (!fiProgCfg.Exists)
            {
                fiProgCfg = new FileInfo(exePath);
            }
            return fiProgCfg;
        }

        /// <summary>
        /// The setting named <paramref name="key"/>, or null when the file sets none or an empty one.
        /// The file is opened by its path, because the configuration system of some runtimes keeps
        /// reading the executable's own file whatever the app domain is told.
        /// </summary>
        public static string Get(string key)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = ConfigFile().FullName };
            string value = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
