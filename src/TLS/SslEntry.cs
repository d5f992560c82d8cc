using System;
using System.Diagnostics;
using System.Linq;
using CommonUtil;

namespace NoahServerService.TLS
{
    // netsh http show sslcert 
    // => https://msdn.microsoft.com/en-us/library/ms733791(v=vs.110).aspx

    public class SslEntry
    {
        /// <summary>
        /// IpPort, which must match a reserved URL. This value has two
        /// sub-fields: IP and port. The following example shows how the values are
        /// separated by a colon (:).
        /// IP:port (for example, 0.0.0.0:443)
        /// The IP field is optional. If the IP field is not specified, the component
        /// that uses HTTP.sys determines the IP address to register.
        /// </summary>
        public string IpPort { get; private set; }

        /// <summary>
        /// CertificateHash, (Optional) The hash of the certificate, as a string of hexadecimal characters.
        /// </summary>
        public string CertificateHash { get; private set; }

        /// <summary>
        /// ApplicationId, A GUID that identifies the calling
        /// application. This value is provided to the Windows event log in the
        /// selected network events.
        /// </summary>
        public Guid ApplicationId { get; private set; }

        /// <summary>
        /// Parses one block of "netsh http show sslcert" output. A block without an "IP:port" line
        /// yields an entry whose IpPort is null, which callers filter out.
        /// </summary>
        public static SslEntry Parse(string block)
        {
            var entry = new SslEntry();

            // Lines are trimmed so the prefix checks below match regardless of netsh's leading
            // indentation.
            var lines = block.RemoveAllEmptyLines().SplitLines().Select(line => line.Trim()).ToArray();

            var ipPortLine = lines.FirstOrDefault(line => line.StartsWith(IpPortLineStart));
            if ( ipPortLine == null )
                return entry;

            entry.IpPort = ParseIpPort(ipPortLine);
            // If the block has no "Certificate Hash" line, the null line reaches ParseCertHash and
            // its Substring call throws.
            entry.CertificateHash = ParseCertHash(lines.FirstOrDefault(line => line.StartsWith(CertHashLineStart)));

            // A missing "Application ID" line or a malformed GUID makes ParseAppId throw, so the
            // whole Parse call fails.
            entry.ApplicationId = ParseAppId(lines.FirstOrDefault(line => line.StartsWith(AppIdLineStart)));

            return entry;
        }

        /// <summary>
        /// The returned value keeps the separator and padding that follow the prefix, so IpPort
        /// holds more than the bare address. Callers match it with EndsWith only for that reason.
        /// </summary>
        static string ParseIpPort ( string line )
        {
            string prefix = IpPortLineStart;
            Debug.Assert(line.StartsWith(IpPortLineStart));

            // e.g. [IPv4 port on localhost]
            return line.Substring(prefix.Length);
        }

        static string ParseCertHash ( string line )
        {
            string prefix = CertHashLineStart;
            Debug.Assert(line.StartsWith(prefix));

            // e.g. [7056f1de7db5d1ec3624120167d7b27c40d71d40]
            return line.Substring(prefix.Length).TrimStart(' ', ':');
        }

        static Guid ParseAppId ( string line )
        {
            string prefix = AppIdLineStart;
            Debug.Assert(line.StartsWith(prefix));

            // e.g. {6bc26ab7-82b5-41ff-9766-ea81e4859e57}
            return Guid.Parse(line.Substring(prefix.Length).TrimStart(' ', ':'));
        }

        const string IpPortLineStart = "IP:port";
        const string CertHashLineStart = "Certificate Hash";
        const string AppIdLineStart = "Application ID";
    }
}
