/*
 * Turns one block of netsh http show urlacl output into a UrlReservation holding the reserved URL,
 * the user, and the Listen and Delegate flags. Blank lines are removed, the rest are trimmed and
 * matched by their label prefix, and the first matching line for each label is used. A block with
 * no Reserved URL line gives null rather than an empty object.
 */
using System.Diagnostics;
using System.Linq;
using CommonUtil;

namespace NoahServerService.TLS
{
    /// <summary>
    /// http://stackoverflow.com/questions/4558461/set-url-acl-via-a-managed-api?rq=1
    /// http://blogs.msdn.com/b/webtopics/archive/2012/01/05/setting-urlacl-with-net.aspx
    /// </summary>
    public class UrlReservation
    { 
        public static UrlReservation Parse ( string text )
        {
            var reservation = new UrlReservation();

            var lines = text.RemoveAllEmptyLines().SplitLines().Select(line => line.Trim()).ToArray();

            var reservedUrlLine = lines.FirstOrDefault(line => line.StartsWith(ReservedURLLineStart));
            if ( string.IsNullOrEmpty(reservedUrlLine) )
                return null;

            var userline = lines.FirstOrDefault(line => line.StartsWith(UserLineStart));

            reservation.Listen = ParseListen(lines.FirstOrDefault(line => line.StartsWith(ListenLineStart)));
            reservation.Delegate = ParseDelegate(lines.FirstOrDefault(line => line.StartsWith(DelegateLineStart)));
            reservation.User = ParseUser(userline);
            reservation.Url = ParseUrl(reservedUrlLine);

            return reservation;
        }

        /// <summary>
        /// Only a line ending in "Yes" gives true; any other ending gives false.
        /// </summary>
        private static bool ParseListen ( string line )
        {
            Debug.Assert(line.StartsWith(ListenLineStart));
            Debug.Assert(line.EndsWith("Yes") || line.EndsWith("No"));
            return line.EndsWith("Yes");
        }

        private static bool ParseDelegate ( string line )
        {
            Debug.Assert(line.StartsWith(DelegateLineStart));
            Debug.Assert(line.EndsWith("Yes") || line.EndsWith("No"));
            return line.EndsWith("Yes");
        }

        /// <summary>
        /// Unlike ParseUrl, the text after the label is not trimmed, so the returned user keeps the
        /// colon and spacing that follow "User".
        /// </summary>
        private static string ParseUser ( string line )
        {
            var prefix = UserLineStart;
            Debug.Assert(line.StartsWith(prefix));

            // User: NT SERVICE\NoahServerService
            // User: NT SERVICE\{0b4cb53d-70ab-49ab-9b68-bb915303e8b0}
            // User: BUILTIN\Administators

            return line.Substring(prefix.Length);
        }

        private static string ParseUrl ( string line )
        {
            var prefix = ReservedURLLineStart;
            Debug.Assert(line.StartsWith(prefix));

            // e.g. 
            // "Reserved URL            : http://*:11110/ "
            // "Reserved URL            : http://*:8080/_signalRFallback/ "
            // "Reserved URL            : http://*:4261/CSLAHttpPortal/ "
            // "Reserved URL            : http://+:80/MyUri "
            // "Reserved URL            : http://+:8080/MyUri "
            // "Reserved URL            : http://+:80/Temporary_Listen_Addresses/ "
            // "Reserved URL            : http://*:7080/WSApi/ "
            // "Reserved URL            : https://*:443/WSApi/ "
            //
            // http://*:7080/WSApi/  or http://*:7080/WSApi/
            return line.Substring(prefix.Length).Trim().TrimStart(':').Trim();
        }

        const string ReservedURLLineStart = "Reserved URL";
        const string ListenLineStart = "Listen";
        const string DelegateLineStart = "Delegate";
        const string UserLineStart = "User";

        /// <summary>
        /// UrlValidator.IsReserved compares this text verbatim, so its exact form matters,
        /// including the scheme, the * host and the trailing slash.
        /// </summary>
        public string Url { get; private set; }
        public string User { get; private set; }
        public bool Listen { get; private set; }
        public bool Delegate { get; private set; }
    }
}
