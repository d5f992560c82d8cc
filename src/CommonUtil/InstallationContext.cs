using NoahServerLib;

namespace CommonUtil
{
    public static class InstallationContext
    {
        /// <summary>
        /// The account of the installed service: its virtual service account.
        /// </summary>
        public static string GetServiceAccountName()
        {
            return $@"NT SERVICE\{ServerPrefs.ServerServiceName}";
        }
    }
}
