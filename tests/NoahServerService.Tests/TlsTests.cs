/*
 * Covers the certificate setup a host does when it starts. It creates a root CA and a server
 * certificate, each saved as an encrypted .pfx with a .passphrase file beside it, reserves the
 * HTTPS URL and binds the server certificate to the port. Later starts reuse all of these. Further
 * tests cover the failures that follow from an unreadable file, from settings, and from a binding
 * that changes under the validator.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CommonUtil;
using NoahServerService.TLS;
using Xunit;

namespace NoahServerService.Tests
{
    public class TlsTests : MachineTest
    {
        private string Root => Path.Combine(CertFolder, "NoahServerRootCA.pfx");
        private string Server => Path.Combine(CertFolder, "NoahServer.pfx");

        private static X509Certificate2 Open(string file)
        {
            string passphrase = Path.ChangeExtension(file, ".passphrase");
            // Decrypt, given the passphrase file, produces what the certificate constructor loads,
            // together with the passphrase read from that same file.
            return new X509Certificate2(file.Decrypt(passphrase), passphrase.ReadPassphrase());
        }

        [Fact]
        public void FirstStartCreatesEncryptedCertificatesReservesAndBindsLaterStartsReuseThem()
        {
            using (new ServerHost(IntPtr.Zero)) { }

            // Loading the file on disk directly with the right passphrase must fail, which shows
            // the .pfx is encrypted beyond its PKCS#12 password.
            Assert.ThrowsAny<CryptographicException>(() => new X509Certificate2(Server, Path.Combine(CertFolder, "NoahServer.passphrase").ReadPassphrase()));
            X509Certificate2 root = Open(Root), server = Open(Server);
            Assert.Equal(root.Subject, server.Issuer);
            Assert.Equal(server.Thumbprint, BoundHash());
            var reservation = Netsh("http show urlacl").ParseUrlReservations().Single();
            Assert.Equal($"https://*:{Port}/", reservation.Url);
            Assert.EndsWith(@"NT SERVICE\NoahServerService", reservation.User);

            // The second start must keep the same root and the same bound server certificate
            // rather than create new ones.
            using (new ServerHost(IntPtr.Zero)) { }

            Assert.Equal(root.Thumbprint, Open(Root).Thumbprint);
            Assert.Equal(server.Thumbprint, BoundHash());
        }

        [Fact]
        public void ServerFileThatCannotBeDecryptedFailsTheStartWithTheCauseLogged()
        {
            using (new ServerHost(IntPtr.Zero)) { }
            // After the passphrase file is overwritten, the existing server file can no longer be
            // decrypted. OnStart must then log the CryptographicException and leave the port
            // closed.
            File.WriteAllText(Path.Combine(CertFolder, "NoahServer.passphrase"), "another passphrase");

            Call(typeof(Service), "OnStart", new Service(), new object[] { new string[0] });

            Assert.Contains("CryptographicException", EventLogText());
            Assert.False(IsListening(Port));
        }

        [Fact]
        public void SettingsChooseAPublicCACertificateOrPortsBoundBeforehand()
        {
            // A PublicCA setting that names a certificate that is not found must throw
            // InstallationException; the BindPorts setting must throw TLSCertificateException.
            WriteConfig("PublicCA", "No such certificate");
            Assert.Throws<InstallationException>(() => new ServerHost(IntPtr.Zero));

            WriteConfig("BindPorts");
            Assert.Throws<TLSCertificateException>(() => new ServerHost(IntPtr.Zero));
        }

        [Fact]
        public void BindingOverAPortBoundSinceTheValidatorLookedIsClearedAndRetried()
        {
            using (new ServerHost(IntPtr.Zero)) { }
            string thumbprint = BoundHash();
            // The binding is deleted before the validator is created, and then a binding with
            // another hash and a random app id is added. The port's state has therefore changed
            // since the validator looked at it.
            Netsh($"http delete sslcert ipport=0.0.0.0:{Port}");

            var validator = new SslUrlValidator();
            Netsh($"http add sslcert ipport=0.0.0.0:{Port} certhash=0123 appid={{{Guid.NewGuid()}}}");
            // ApplyPrivCAServerCert must clear the other binding, bind again and return true.
            Assert.True(validator.ApplyPrivCAServerCert(Environment.MachineName, Server.Decrypt(Path.ChangeExtension(Server, ".passphrase")), Path.ChangeExtension(Server, ".passphrase"), Port, out DateTime? notAfter));

            // The original server certificate must be bound again, and a new validator must report
            // the port as bound.
            Assert.Equal(thumbprint, BoundHash());
            Assert.True(new SslUrlValidator().IsBound(Port));
        }
    }
}
