using Common.Log;

namespace NoahServerService.TLS
{
    partial class UrlValidator : LogSource
    {
        private const string NetshUrlShowArg = "http show urlacl";

        /// <summary>
        /// Reads the URL reservations of the machine once, through netsh.
        /// </summary>
        public UrlValidator()
        {
            reservations = GetReservationsAsync().Result;
        }

        private static string NetshUrlReserveArg(ushort port, bool ssl, string account)
        {
            return $"http add urlacl url={(ssl ? "https" : "http")}://*:{port}/ user=\"{account}\"";
        }

        /// <summary>
        /// Reserves https://*:PORT/ for the service account, unless it was reserved when this
        /// validator read the reservations. Throws InstallationException when netsh fails.
        /// </summary>
        public void EnsurePortIsReserved(ushort port)
        {
            if (!IsReserved(port, reservations))
            {
                ReservePort(port).GetAwaiter().GetResult();
            }
        }
    }
}
