using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;

namespace PRIVEVEX.Noah.CommonUtil
{
    public static class Util
    {
        /// <summary>
        /// Removes the log files of <paramref name="subFolder"/> under the logs folder in the common
        /// data folder (an empty string: the logs folder itself). The file the log is being written
        /// to now is kept.
        /// </summary>
        public static void CleanLogDir(string subFolder)
        {
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HNPProduction", "Noah_Server", "logs", subFolder);
            var inUse = LogManager.GetRepository().GetAppenders().OfType<FileAppender>().Select(appender => Path.GetFullPath(appender.File)).ToList();
            foreach (string file in Directory.GetFiles(logDir).Where(file => !inUse.Contains(Path.GetFullPath(file))))
            {
                File.Delete(file);
            }
        }
    }
}
