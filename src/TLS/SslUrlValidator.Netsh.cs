/*
 * Removes the https certificate binding of one port through netsh and turns a failing netsh exit
 * code into an InstallationException.
 */
using CommonUtil;

namespace NoahServerService.TLS
{
    partial class SslUrlValidator
    {
        private const string NetshSslCertShowArg = "http show sslcert";

        /// <summary>
        /// Removes the certificate binding of the port.
        /// </summary>
        private void ClearPortBind(ushort port)
        {
            string arguments = $"http delete sslcert ipport=0.0.0.0:{port}";
            // Blocks until netsh has exited.
            var result = GetNetshOutputAsync(arguments).Result;
            if (result.ExitCode != 0)
            {
                ErrorAndThrow(new InstallationException($"Command has failed: netsh {arguments}", result.ExitCode));
            }
        }
    }
}
