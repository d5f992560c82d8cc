using log4net;

namespace PRIVEVEX.Noah.CommonUtil
{
    /// <summary>
    /// The program's log, written where the configuration file's log4net section says.
    /// </summary>
    public static class AppLogSource
    {
        public static readonly ILog log = LogManager.GetLogger("NoahServer");
    }
}
