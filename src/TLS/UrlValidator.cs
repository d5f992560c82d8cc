/*
 * Runs netsh as a child process, parses its URL reservation list, and reserves a port for the
 * service account when no matching reservation exists. GetNetshOutputAsync is the one way netsh is
 * run here and is shared with SslUrlValidator; it returns the exit code together with standard
 * output and standard error joined. VerifyPortIsBound here always succeeds and is overridden where
 * SSL bindings are checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace NoahServerService.TLS
{
    using CommonUtil;

    partial class UrlValidator
    {
        #region reservations

        private readonly UrlReservation[] reservations;

        protected class ProcessExitInfo
        {
            public ProcessExitInfo(int exitCode, string output) { ExitCode = exitCode; Output = output; }
            public int ExitCode { get; private set; }
            public string Output { get; private set; }
        }

        async protected static Task<ProcessExitInfo> GetNetshOutputAsync ( string arguments )
        {
            // The exit code is read before the using block disposes the process and releases its
            // handle.
            using ( var process = MakeNetshProcess(arguments) ) {
                var outputBuilder = new System.Text.StringBuilder();

                process.Start();

                // Reads all of standard output, then all of standard error, then waits for exit,
                // on a pool thread so the caller's thread is not held by the blocking reads. The
                // resulting text is stdout followed by stderr.
                await Task.Run(() => {
                    outputBuilder.Append(process.StandardOutput.ReadToEnd());
                    outputBuilder.Append(process.StandardError.ReadToEnd());
                    process.WaitForExit();
                });

                return new ProcessExitInfo(process.ExitCode, outputBuilder.ToString());
            }
        }

        private static Process MakeNetshProcess ( string arguments )
        {
            // Redirecting output requires UseShellExecute to be false; no window is shown.
            var process = new Process() {
                StartInfo = new ProcessStartInfo {
                    FileName = "netsh",
                    Arguments = arguments,
                    CreateNoWindow = true,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    StandardOutputEncoding = System.Text.UnicodeEncoding.GetEncoding(949),
                    StandardErrorEncoding = System.Text.UnicodeEncoding.GetEncoding(949)
                }
            };

            return process;
        }

        async static Task<UrlReservation[]> GetReservationsAsync ( )
        {
            var result = await GetNetshOutputAsync(NetshUrlShowArg);
            string output = result.Output;
            Debug.Assert(output != null);

            // A failed or empty listing is treated as having no reservations.
            if ( result.ExitCode != 0 || output == "" ) {
                return new UrlReservation[0];
            }

            return output.ParseUrlReservations().ToArray();
        }

        /// <summary>
        /// Returns false when the exact URL is already reserved and true after a new reservation is
        /// made. On a netsh failure the output is logged and an InstallationException carrying the
        /// exit code goes to ErrorAndThrow.
        /// </summary>
        async static Task<bool> ReservePort ( ushort port, bool ssl = true )
        {
            Debug.Assert(port != 0);

            var reservations = await GetReservationsAsync();
            if ( IsReserved(port, reservations, ssl) ) {
                // [D] 스스로 바인딩한 경우 여기로 도달함. 이 경우에 url acl 이 'delegate' 등에 의해 추가되면
                // HttpListenerPermission(AuthenticationType.Basic, urlReservationVaild[i].Url) 를 했을때
                // Windows.Forms 가 로딩되지 않는 문제가 발생한다. 이 문제도 url reserve 를 실행하지 않으면 해결됨.
                return false;
            }

            // The reservation is made for the account that
            // InstallationContext.GetServiceAccountName returns.
            var account = InstallationContext.GetServiceAccountName();

            BeginLogMethodTimer()
            .LogBeginsWith($"reserving port {port}...\n");

            var result = await GetNetshOutputAsync(NetshUrlReserveArg(port, ssl, account));
            string output = result.Output;
            Debug.Assert(output != null);
            if ( result.ExitCode != 0 ) {
                Log(output);
                ErrorAndThrow(
                    new InstallationException(
                        $"failed to reserve port '{port}' with user '{account}'",
                        result.ExitCode));
            }

            LogEndsWith($"port {port} has been reserved.");
            return true;
        }
        #endregion

        #region VerifyPortIsBound

        public virtual bool VerifyPortIsBound ( ushort port )
        {
            return true;
        }
        #endregion

        private static bool IsReserved ( ushort port, IEnumerable<UrlReservation> reservations, bool ssl = true )
        {
            return reservations.Any(x => x.Url == (ssl ? "https" : "http") + $"://*:{port}/");
        }
    }
}
