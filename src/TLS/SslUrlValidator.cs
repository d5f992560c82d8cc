/*
 * Reads the machine's HTTP.sys SSL certificate bindings through netsh, and loads, installs and
 * binds X.509 certificates to ports in the LocalMachine stores. The binding list is read once,
 * when an instance is built, and kept in sslEntries; IsBound and VerifyPortIsBound answer from it.
 * For a private-CA server certificate the path is TryInstallCert (find it by friendly name, or
 * else load it from its file and install it), then BindCertificate, which runs netsh http add
 * sslcert. For a public-CA certificate the path is a store lookup followed by the same binding
 * step. The Load and Apply methods log failures and return false, except that
 * ApplyPublicCAServerCert lets InstallationException through.
 */
using Common.Log;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace NoahServerService.TLS
{
    using CommonUtil;
    using System.Diagnostics;
    using System.IO;
    using System.Security;

    partial class SslUrlValidator : UrlValidator
    {
        #region sslEntries

        /// <summary>
        /// This snapshot is taken in the constructor and never refreshed. Bindings added or removed
        /// later, including those made by BindCertificate on this instance, are not seen by
        /// IsBound.
        /// </summary>
        private readonly SslEntry[] sslEntries;

        public SslUrlValidator( )
        {
            // Blocks on the asynchronous netsh call, so constructing an instance waits for the
            // netsh process to exit.
            sslEntries = GetSslEntriesAsync().Result;
        }

        async static Task<SslEntry[]> GetSslEntriesAsync( )
        {
            var result = await GetNetshOutputAsync(NetshSslCertShowArg);
            string output = result.Output;
            Debug.Assert(output != null);

            // A non-zero exit code or empty output yields an empty array, and IsBound then reports
            // every port as unbound.
            if ( result.ExitCode != 0 || output == "" ) {
                // XP doesn't support netsh http show sslcert
                return new SslEntry[0];
            }

            return output.ParseSslEntries().ToArray();
        }

        /// <summary>
        /// Overrides the base version, which always returns true, with a check against the
        /// snapshot; only the unbound case is logged.
        /// </summary>
        public override bool VerifyPortIsBound( ushort port )
        {
            if ( !IsBound(port) ) {
                Info("VerifyPortIsBound: Port binding verify executed. Not binded.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks whether the specified port is bound to SSL cert.
        /// </summary>
        internal bool IsBound( ushort port )
        {
            Func<SslEntry, bool> isPortBound = x =>
                 x.IpPort.EndsWith($":{port}") || x.IpPort.EndsWith($":{port}/");

            if ( !sslEntries.Any(isPortBound) ) {
                return false;
            }

            return true;
        }

        #endregion

        #region SSLCertificates

        /// <summary>
        /// Only loads and checks the root certificate file (subject CN and private key) through
        /// LoadCertificate; nothing is added to a store here. Any exception is logged and reported
        /// as false.
        /// </summary>
        internal bool LoadRootCert ( string subjectName, string filename , string passphraseFilename)
        {
            try {
                LoadCertificate(subjectName, filename, passphraseFilename, true);
            }
            catch ( Exception ex ) {
                Error(ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// notAfterDateUTC stays null unless both the install and the binding succeed, in which
        /// case it holds the certificate's expiry in UTC. The subject name doubles as the friendly
        /// name that TryInstallCert looks up in LocalMachine\My.
        /// </summary>
        internal bool ApplyPrivCAServerCert ( string subjectName, string filename, string passphraseFilename, ushort port, out DateTime? notAfterDateUTC )
        {
            notAfterDateUTC = null;
            try {
                X509Certificate2 certificate;
                if ( !TryInstallCert(subjectName, filename, passphraseFilename, StoreName.My, out certificate) ) {
                    return false;
                }
                BindCertificate(certificate.Thumbprint, port);
                notAfterDateUTC = certificate.NotAfter.ToUniversalTime();
            }
            catch ( Exception ex ) {
                Error(ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// The certificate must already be in LocalMachine\My under the given friendly name. An
        /// InstallationException is rethrown as is; any other exception is logged and turned into
        /// false.
        /// </summary>
        internal bool ApplyPublicCAServerCert ( string friendlyName, ushort port )
        {
            try {
                var certificate = FindCertificateByFriendlyName(StoreName.My, friendlyName);
                BindCertificate(certificate.Thumbprint, port);
            }
            catch ( InstallationException ) {
                throw;
            }
            catch ( Exception ex ) {
                Error(ex);

                return false;
            }

            return true;
        }

        private void BindCertificate ( string thumbprint, ushort port )
        {
            Info($"Bind certificate {thumbprint} on port {port}");
            // Up to 5 attempts. Exit code 183 clears the existing binding and restarts the loop.
            // Any other non-zero code throws on the first attempt.
            for ( int i = 0 ; i < 5 ; ++i ) {
                try {
                    // IsBound reads the constructor snapshot, so this only clears a binding that
                    // existed when the instance was built.
                    if ( IsBound(port) ) {
                        ClearPortBind(port);
                    }

                    // The doubled braces in the interpolated string produce literal braces, so the
                    // GUID is passed wrapped in { }.
                    var appid = $"{{{Guid.NewGuid()}}}";
                    StringBuilder sb = new StringBuilder();
                    sb.Append("http add sslcert ipport=0.0.0.0:");
                    sb.Append(port);
                    sb.Append(" certhash=");
                    sb.Append(thumbprint);
                    sb.Append(" appid=");
                    sb.Append(appid);

                    // Bind cert using netsh.
                    var result = GetNetshOutputAsync(sb.ToString()).Result;

                    // After the binding is cleared, continue moves on to the next of the five
                    // attempts; the finally delay still runs first.
                    if ( result.ExitCode == 183 ) {
                        //[D] 이전에 이미 바인드 되어 있는 것에 대한 에러 코드.
                        //    기존 바인드 해제후 다시 시도한다.
                        ClearPortBind(port);
                        continue;
                    }

                    if ( result.ExitCode != 0 ) {
                        Error("Command has failed: netsh " + sb.ToString());

                        ErrorAndThrow(
                            new InstallationException(
                                $"Command has failed: netsh {sb}",
                                result.ExitCode));
                    }
                    else {
                        break;
                    }
                }
                catch ( Exception ex ) {
                    // Errors from ClearPortBind, netsh or ErrorAndThrow are logged here and
                    // rethrown, so exit code 183 is the only case that leads to a retry.
                    Error(ex);

                    throw;
                }
                finally {
                    // Waits 100 ms after every attempt, including a successful one and those that
                    // throw.
                    Task.Delay(100).Wait();
                }
            }
        }

        /// <summary>
        /// Returns true if the certificate was already installed or was installed now. Returns
        /// false if loading or installing failed, and the cause is logged.
        /// </summary>
        private bool TryInstallCert ( string friendlyName, string filename, string passphraseFilename, StoreName storeName, out X509Certificate2 certificate )
        {
            // The out value stays null when neither the lookup nor the loading produces a
            // certificate.
            certificate = null;
            try {
                // check whether certificate is already installed
                certificate = FindCertificateByFriendlyName(storeName, friendlyName);
            }
            catch ( InstallationException ) {
                // Reached when the lookup threw InstallationException, which it builds when no
                // certificate has that friendly name; other lookup errors propagate out of this
                // method.
                try {
                    if ( storeName == StoreName.TrustedPublisher ) {
                        // For TrustedPublisher the certificate is loaded with PersistKeySet and
                        // the source file is kept. For other stores its key is loaded exportable
                        // and kept as a machine key, and the file is deleted after installing.
                        certificate = (X509Certificate2)LoadCertificate(friendlyName, filename, passphraseFilename, false);

                        InstallCertificate(certificate, storeName);
                    }
                    else {
                        certificate = (X509Certificate2)LoadCertificate(friendlyName, filename, passphraseFilename, true);

                        InstallCertificate(certificate, storeName);

                        // we want to delete the file after installing the certificate 
                        System.IO.File.Delete(filename);
                    }
                }
                catch ( Exception ex ) {
                    // Any load, install or delete failure ends here and is logged, and certificate
                    // may still be set to the loaded but uninstalled certificate.
                    Error(ex);
                    return false;
                }
            }

            // Reached both when the certificate was found and when it was loaded and installed.
            return true;
        }

        #endregion

        #region UserMethods

        /// <summary>
        /// Opens the store for reading and writing by default; callers dispose it through using,
        /// which closes it.
        /// </summary>
        private static X509Store OpenStore ( StoreName name, StoreLocation location, OpenFlags flags = OpenFlags.ReadWrite )
        {
            Info($"Attempting to open certificate store {location}\\{name}");
            var store = new X509Store(name, location);
            store.Open(flags);

            return store;
        }

        /// <summary>
        /// Always returns true; a failure to open the store or to add the certificate surfaces as
        /// an exception instead.
        /// </summary>
        private static bool InstallCertificate ( X509Certificate2 certificate, StoreName storeName )
        {
            Info($"Attempting to install certificate");

            using ( var store = OpenStore(storeName, StoreLocation.LocalMachine) ) {
                store.Add(certificate);
            }

            return true;
        }

        /// <summary>
        /// This method is used to load certificate from a file.
        /// </summary>
        /// <param name="certificateFilename">
        /// Specified a certificate file that you want to load.
        /// </param>
        /// <param name="exportable">
        /// Specified whether a certificate is exportable or not.
        /// </param>
        /// <returns></returns>
        private X509Certificate LoadCertificate ( string subjectName, string filename, string passphraseFilename, bool exportable )
        {
            string tag = "[X.509 v3] ";
            if ( !File.Exists(filename) )
                ErrorAndThrow(new FileNotFoundException($"No such file: {filename}", filename));

            // Exportable loads keep the key in the machine's key set and persist it; otherwise
            // only PersistKeySet is used.
            var certificate =
                    exportable ?
                        new X509Certificate2(filename, passphraseFilename.ReadPassphrase(), X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet) :
                        new X509Certificate2(filename, passphraseFilename.ReadPassphrase(), X509KeyStorageFlags.PersistKeySet);
            // The subject must be exactly CN=<subjectName>. For subjectName "Srv", "CN=Srv" passes
            // but "CN=Srv, O=Org" fails.
            if ( certificate.SubjectName.Name != $"CN={subjectName}" )
                ErrorAndThrow(new TLSCertificateException($"{tag}The certificate {filename} is not properly configured to certify subject {subjectName}"));
            if ( !certificate.HasPrivateKey )
                ErrorAndThrow(new TLSCertificateException($"{tag}The certificate {filename} does not have a private key"));

            return certificate;
        }

        /// <summary>
        /// The thumbprint comparison is exact and case-sensitive, so the value must match the
        /// uppercase hexadecimal form that X509Certificate2.Thumbprint returns.
        /// </summary>
        private static X509Certificate2 FindCertificateByThumbprint ( StoreName storeName, string thumbprint )
        {
            using ( var store = OpenStore(storeName, StoreLocation.LocalMachine) ) {
                var certificate = store.Certificates
                    .Cast<X509Certificate2>()
                    .FirstOrDefault(x => x.Thumbprint == thumbprint);

                if ( certificate != null )
                    return certificate;

                var exception = new InstallationException($@"The certificate with thumbprint ""{thumbprint}"" was not found in the LocalMachine\{store.Name} certificate store");
                ErrorAndThrow(exception);
                // C# requires every path to end in a return or a throw; this throw meets that rule
                // whatever ErrorAndThrow does.
                throw exception;
            }
        }

        /// <summary>
        /// Returns the first certificate whose FriendlyName equals the given name exactly; the
        /// store is closed when the method returns.
        /// </summary>
        private static X509Certificate2 FindCertificateByFriendlyName ( StoreName storeName, string friendlyName )
        {
            using ( var store = OpenStore(storeName, StoreLocation.LocalMachine) ) {
                var certificate = store.Certificates
                    .Cast<X509Certificate2>()
                    .FirstOrDefault(x => x.FriendlyName == friendlyName);

                if ( certificate != null )
                    return certificate;

                var exception = new InstallationException($@"The certificate with name ""{friendlyName}"" was not found in the LocalMachine\{store.Name} certificate store");
                ErrorAndThrow(exception);
                throw exception;
            }
        }

        #endregion
    }
}
