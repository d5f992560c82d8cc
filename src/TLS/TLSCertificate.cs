/*
 * Creates and maintains a private certificate chain for the server's HTTPS ports: a self-signed
 * root CA valid for 20 years, and server certificates valid for 60 days that are signed with the
 * root's key through BouncyCastle. Each certificate is exported as PKCS#12, and the file is then
 * overwritten with its encrypted form; reading goes through Decrypt, which yields the path that is
 * then opened. BindPrivCACert hands the files to SslUrlValidator, which installs the certificates
 * and runs netsh, and then starts TLSCertRenewTimer. The server expiry in SrvCertNotAfterDateUTC
 * and the single renewalTimer are static state shared with that timer, which calls
 * CheckOrCreateCerts and BindCertificate again to renew.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;


namespace NoahServerService.TLS
{
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Cms;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Pkcs;
    using Common.Log;
    using Org.BouncyCastle.OpenSsl;
    using System.Security;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Permissions;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Crypto.Encodings;
    using Org.BouncyCastle.Crypto.Prng;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Math.EC.Rfc7748;
    using Org.BouncyCastle.Utilities;
    using NoahServerCore;
    using System.Timers;
    using Common.Sys;
    using CommonUtil;

    public partial class TLSCertificate
    {
        static private PrivateCAConfig privCAConfig;

        /// <summary>
        /// The root lifetime is added with AddYears and the server lifetime with AddDays, both
        /// counted from UTC midnight of the day the certificate is created.
        /// </summary>
        private static int rootCertLifetimeYears = 20; //years
        private static int srvCertLifetimeDays = 60; //days
        private static int srvCertRenewBeforeExpireDays = 20; //days
        private static int srvCertRenewTimerIntervalHours = 24; //hours

        private static string folderPath;

        private static int passphraseLength = 30;
        private static string entropy;

        public static string CurrentCertPrivateKeyXML;

        static private DateTime? srvCertNotAfterDateUTC;
        /// <summary>
        /// Shared with TLSCertRenewTimer, which reads it on each tick. It is set when a server
        /// certificate is generated, when one is bound through BindPrivCACert, and when the timer
        /// re-reads the file. While it is null, the timer's tick does nothing.
        /// </summary>
        internal static DateTime? SrvCertNotAfterDateUTC
        {
            get
            {
                return srvCertNotAfterDateUTC;
            }
            set
            {
                srvCertNotAfterDateUTC = value;
            }
        }

        /// <summary>
        /// The field holds one timer; StartRenewalTimer stops the previous one before replacing it.
        /// </summary>
        static private TLSCertRenewTimer renewalTimer;

        #region binding methods
        internal static void BindCertificate ( ushort restPortNumber, ushort signalRPortNumber )
        {
            PrivateCARootCertificateSignedServerCertificate();
        }

        /// <summary>
        /// The steps run in order: the root is loaded, the server certificate is installed and
        /// bound to the REST port, the renewal timer is started, and only then is the SignalR port
        /// bound. Each failure becomes a TLSCertificateException.
        /// </summary>
        private static void BindPrivCACert ( string rootSubjectName, string rootFilename, string rootPassphraseFilename, string srvCertSubjectName, string srvCertFilename, string srvCertPassphraseFilename, ushort restPortNumber, ushort signalRPortNumber )
        {
            var validator = new SslUrlValidator();
            if ( !validator.LoadRootCert(rootSubjectName, rootFilename.Decrypt(rootPassphraseFilename), rootPassphraseFilename) ) {
                throw new TLSCertificateException($"Root certificate {rootSubjectName} could not be installed.");
            }
            // out writes straight into the backing field, and ApplyPrivCAServerCert sets it to
            // null first, so a failed call leaves it null.
            if ( !validator.ApplyPrivCAServerCert(srvCertSubjectName, srvCertFilename.Decrypt(srvCertPassphraseFilename), srvCertPassphraseFilename, restPortNumber, out srvCertNotAfterDateUTC) ) {
                throw new TLSCertificateException($"Certificate {srvCertSubjectName} could not be installed.");
            }

            // 만료일 주기 체크 타이머 시작.
            StartRenewalTimer(rootSubjectName, rootFilename, rootPassphraseFilename, srvCertSubjectName, srvCertFilename, srvCertPassphraseFilename, restPortNumber, signalRPortNumber);

            // With a SignalR port of 0, only the REST port is bound.
            if ( signalRPortNumber != 0 ) {
                if ( !validator.ApplyPrivCAServerCert(srvCertSubjectName, srvCertFilename.Decrypt(srvCertPassphraseFilename), srvCertPassphraseFilename, signalRPortNumber, out srvCertNotAfterDateUTC) ) {
                    throw new TLSCertificateException($"Certificate {srvCertSubjectName} could not be installed.");
                }
            }
        }

        /// <summary>
        /// Same flow for a certificate already in LocalMachine\My under friendlyName. No renewal
        /// timer is started, because the certificate is not generated here.
        /// </summary>
        private static void BindPublicCACert ( string friendlyName, ushort restPortNumber, ushort signalRPortNumber )
        {
            var validator = new SslUrlValidator();
            if ( !validator.ApplyPublicCAServerCert(friendlyName, restPortNumber) ) {
                throw new TLSCertificateException($"Certificate {friendlyName} could not be installed.");
            }
            if ( signalRPortNumber != 0 ) {
                if ( !validator.ApplyPublicCAServerCert(friendlyName, signalRPortNumber) ) {
                    throw new TLSCertificateException($"Certificate {friendlyName} could not be installed.");
                }
            }
        }

        /// <summary>
        /// Binds nothing; it only checks a fresh netsh snapshot, taken by a new validator, for SSL
        /// bindings on both ports, and throws if one is missing.
        /// </summary>
        private static void BindPorts ( ushort restPortNumber, ushort signalRPortNumber )
        {
            var validator = new SslUrlValidator();
            if ( !validator.VerifyPortIsBound(restPortNumber) )
            {
                throw new TLSCertificateException($"TLSCertificate: BindPorts: rest port {restPortNumber} is not bound to SSL certificate.");
            }
            if ( signalRPortNumber != 0 )
            {
                if ( !validator.VerifyPortIsBound(signalRPortNumber) )
                {
                    throw new TLSCertificateException($"TLSCertificate: BindPorts: signalR port {signalRPortNumber} is not bound to SSL certificate.");
                }
            }
        }
        #endregion

        internal static void CheckOrCreateCerts (
            string rootSubjectName, string rootFilename, string rootPassphraseFilename,
            string srvSubjectName, string srvCertFilename, string srvCertPassphraseFilename,
            bool forceCreate )
        {
            bool isAlreadyRootCertExist;
            AsymmetricKeyParameter privateKey = GetOrCreateRootCert(rootSubjectName, rootFilename, rootPassphraseFilename, out isAlreadyRootCertExist);

            // A newly created root has a new key, so an existing server file, signed by a
            // different key, is replaced even without forceCreate.
            CheckOrCreateServerCert(srvSubjectName, srvCertFilename, rootSubjectName, privateKey, srvCertPassphraseFilename, forceCreate || !isAlreadyRootCertExist);
        }

        private static AsymmetricKeyParameter GetOrCreateRootCert ( string subjectName, string filename, string rootPassphraseFilename, out bool alreadyExisted )
        {
            alreadyExisted = false;

            // Whether the encrypted file exists decides whether the root is loaded or created;
            // filename is replaced by the decrypted path for the read below.
            if ( File.Exists(filename) ) {
                Info($"{filename} found.");
                filename = filename.Decrypt(rootPassphraseFilename);
                Info($"decrypted.");
            }
            else {
                Info($"{filename} not found*");
                Info($"Creating root certificate {subjectName} in {filename}...");
                // A new root returns its key straight from generation, with alreadyExisted left
                // false.
                return GenerateAndSaveRootCertificate(subjectName, filename, rootPassphraseFilename);
            }

            Info($"Loading root certificate {subjectName} from {filename}...");
            // Loaded exportable so that TransformRSAPrivateKey can export the private parameters.
            var certificate = ReadCertificate(subjectName, filename, rootPassphraseFilename, true);
            AsymmetricKeyParameter privateKey = TransformRSAPrivateKey(certificate.PrivateKey);

            alreadyExisted = true;
            return privateKey;
        }

        /// <summary>
        /// Throws FileNotFoundException, or TLSCertificateException when the subject is not exactly
        /// CN=subjectName or there is no private key. The renewal timer calls it with exportable
        /// false.
        /// </summary>
        internal static X509Certificate2 ReadCertificate ( string subjectName, string filename, string passphraseFilename, bool exportable )
        {
            if ( !File.Exists(filename) )
                throw new FileNotFoundException($"No such file: {filename}", filename);

            // Unlike SslUrlValidator.LoadCertificate, the exportable case uses only the Exportable
            // flag, with no machine key set and no persistence.
            var certificate = exportable ?
                                new X509Certificate2(filename, passphraseFilename.ReadPassphrase(), X509KeyStorageFlags.Exportable) :
                                new X509Certificate2(filename, passphraseFilename.ReadPassphrase(), X509KeyStorageFlags.PersistKeySet);

            if ( certificate.SubjectName.Name != $"CN={subjectName}" )
                throw new TLSCertificateException($"The certificate {filename} is not properly configured to certify subject {subjectName}");
            if ( !certificate.HasPrivateKey )
                throw new TLSCertificateException($"The certificate {filename} does not have a private key");

            return certificate;
        }

        private static AsymmetricKeyParameter TransformRSAPrivateKey ( AsymmetricAlgorithm privateKey )
        {
            // The cast throws InvalidCastException if the key is not an RSACryptoServiceProvider,
            // and ExportParameters(true) needs an exportable key.
            RSACryptoServiceProvider prov = (RSACryptoServiceProvider)privateKey;
            RSAParameters parameters = prov.ExportParameters(true);

            // RSAParameters hold big-endian unsigned bytes, and sign 1 makes each BigInteger
            // positive. This gives BouncyCastle the full CRT form of the root key for signing
            // server certificates.
            return new RsaPrivateCrtKeyParameters(
                new BigInteger(1, parameters.Modulus),
                new BigInteger(1, parameters.Exponent),
                new BigInteger(1, parameters.D),
                new BigInteger(1, parameters.P),
                new BigInteger(1, parameters.Q),
                new BigInteger(1, parameters.DP),
                new BigInteger(1, parameters.DQ),
                new BigInteger(1, parameters.InverseQ));
        }

        private static void CheckOrCreateServerCert ( string srvSubjectName, string srvCertFilename, string caSubjectName, AsymmetricKeyParameter caPrivateKey, string srvCertPassphraseFilename, bool forceCreate )
        {
            // An existing file is kept unless forceCreate is set; in that case it is deleted and
            // regenerated.
            if ( File.Exists(srvCertFilename) ) {
                if ( !forceCreate ) {
                    Info($"{srvCertFilename} found.");
                    Info($"Loading server certificate {srvSubjectName} from {srvCertFilename}...");
                    return;
                }

                File.Delete(srvCertFilename);
                Info($"{srvCertFilename} found.");
                Info($"Expired. Deleted");
            } else {
                Info($"{srvCertFilename} not found*");
            }

            Info($"Creating server certificate {srvSubjectName} in {srvCertFilename}");
            GenerateAndSaveServerCertificate(srvSubjectName, srvCertFilename, caSubjectName, caPrivateKey, srvCertPassphraseFilename );
        }

        private static AsymmetricKeyParameter GenerateAndSaveRootCertificate ( string subjectName, string filename, string rootPassphraseFilename )
        {
                AsymmetricKeyParameter privateKey = null;
                var certificate = GenerateCACertificate(subjectName, ref privateKey);
                // When the "Password" registry value is absent, the PKCS#12 file is exported with
                // the passphrase that its readers open it with.
                var password = (GetRegKey("Password") == null) ? rootPassphraseFilename.ReadPassphrase() : GetRegKey("Password");
                Info("filename : " + filename );
                // The plain PKCS#12 is written first, then read back and replaced in the same path
                // by its encrypted text. The plain form is on disk only between these two calls.
                File.WriteAllBytes(filename, certificate.Export(X509ContentType.Pkcs12, password));

                File.WriteAllText(filename, File.ReadAllBytes(filename).Encrypt(rootPassphraseFilename));

                return privateKey;
        }

        private static void GenerateAndSaveServerCertificate ( string subjectName, string filename, string rootSubjectName, AsymmetricKeyParameter caPrivateKey, string srvCertPassphraseFilename )
        {
                var certificate = GenerateServerCertificate(subjectName, rootSubjectName, caPrivateKey);
                // Same password rule as for the root: a value from GetRegKey("Password") takes
                // precedence, and otherwise the passphrase file is read.
                var password = (GetRegKey("Password") == null) ? srvCertPassphraseFilename.ReadPassphrase() : GetRegKey("Password");
                // The shared expiry is updated from the new certificate here, before the file is
                // written.
                SrvCertNotAfterDateUTC = certificate.NotAfter.ToUniversalTime();
                Info("Lifetime of server certificate : " + certificate.NotAfter.ToUniversalTime().ToString());

                File.WriteAllBytes(filename, certificate.Export(X509ContentType.Pkcs12, password));

                File.WriteAllText(filename, File.ReadAllBytes(filename).Encrypt(srvCertPassphraseFilename));
        }

        private static X509Certificate2 GenerateCACertificate ( string subjectName, ref AsymmetricKeyParameter CaPrivateKey )
        {
            // Generating Random Numbers
            var randomGenerator = new CryptoApiRandomGenerator();
            // SecureRandom over CryptoApiRandomGenerator feeds the serial number, the key pair and
            // the signature.
            var random = new SecureRandom(randomGenerator);

            // The Certificate Generator
            var certificateGenerator = new X509V3CertificateGenerator();

            // Serial Number
            var serialNumber =
                BigIntegers.CreateRandomInRange(
                    BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
            // The serial is drawn from 1 to Int64.MaxValue, so it fits in 8 bytes and is never
            // zero.
            certificateGenerator.SetSerialNumber(serialNumber);

            // Issuer and Subject Name
            var subjectDN = new X509Name($"CN={subjectName}");
            // Issuer equals subject, which makes the certificate self-signed; server certificates
            // use this CN as their issuer name.
            var issuerDN = subjectDN;

            certificateGenerator.SetIssuerDN(issuerDN);
            certificateGenerator.SetSubjectDN(subjectDN);

            // Valid For
            var notBefore = DateTime.UtcNow.Date;
            // notBefore is today's UTC midnight, so a root made at 15:00 UTC is valid from 00:00
            // that day until 00:00 on the same date 20 years later.
            var notAfter = notBefore.AddYears(rootCertLifetimeYears);

            certificateGenerator.SetNotBefore(notBefore);
            certificateGenerator.SetNotAfter(notAfter);

            // Subject Public Key
            var subjectKeyPair = GenerateRSAKeyPair(random);

            certificateGenerator.SetPublicKey(subjectKeyPair.Public);

            // Generating the Certificate
            var issuerKeyPair = subjectKeyPair;

            // selfsign certificate
            var certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKeyPair.Private, random));
            // The caller keeps this key to sign server certificates.
            CaPrivateKey = issuerKeyPair.Private;

            // correcponding private key
            PrivateKeyInfo info = PrivateKeyInfoFactory.CreatePrivateKeyInfo(issuerKeyPair.Private);

            // merge into X509Certificate2
            var seq = (Asn1Sequence)Asn1Object.FromByteArray(info.ParsePrivateKey().GetDerEncoded());
            // A PKCS#1 RSAPrivateKey has nine integers: the version first, then the modulus, the
            // public and private exponents, the two primes, the two CRT exponents and the
            // coefficient. That is why indexes 1 to 8 map onto RSAParameters.
            Debug.Assert(seq.Count == 9);
            var rsa = new RSAParameters {
                Modulus = ((DerInteger)seq[1]).Value.ToByteArrayUnsigned(),
                Exponent = ((DerInteger)seq[2]).Value.ToByteArrayUnsigned(),
                D = ((DerInteger)seq[3]).Value.ToByteArrayUnsigned(),
                P = ((DerInteger)seq[4]).Value.ToByteArrayUnsigned(),
                Q = ((DerInteger)seq[5]).Value.ToByteArrayUnsigned(),
                DP = ((DerInteger)seq[6]).Value.ToByteArrayUnsigned(),
                DQ = ((DerInteger)seq[7]).Value.ToByteArrayUnsigned(),
                InverseQ = ((DerInteger)seq[8]).Value.ToByteArrayUnsigned()
            };
            var x509 = new X509Certificate2(certificate.GetEncoded());
            // The certificate built from the encoded bytes has no key yet; CopyWithPrivateKey
            // returns a new instance that has one.
            Debug.Assert(!x509.HasPrivateKey);
            using ( var prov = new RSACryptoServiceProvider() ) {
                prov.ImportParameters(rsa);
                // The copy keeps its own handle to the key after prov is disposed, and a private
                // key is required later by the PKCS#12 export.
                x509 = x509.CopyWithPrivateKey(prov);
            }

            return x509;
        }

        /// <summary>
        /// Same construction as GenerateCACertificate, except that the subject gets a new key pair
        /// while the signature uses the issuer key passed in. The issuer name is CN=issuerName,
        /// which must equal the root's subject for the chain to link.
        /// </summary>
        private static X509Certificate2 GenerateServerCertificate ( string subjectName, string issuerName, AsymmetricKeyParameter issuerPrivKey )
        {
            // Generating Random Numbers
            var randomGenerator = new CryptoApiRandomGenerator();
            var random = new SecureRandom(randomGenerator);

            // The Certificate Generator
            var certificateGenerator = new X509V3CertificateGenerator();

            // Serial Number
            var serialNumber =
                BigIntegers.CreateRandomInRange(
                    BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
            certificateGenerator.SetSerialNumber(serialNumber);

            // Issuer and Subject Name
            var subjectDN = new X509Name($"CN={subjectName}");
            var issuerDN = new X509Name($"CN={issuerName}");

            certificateGenerator.SetIssuerDN(issuerDN);
            certificateGenerator.SetSubjectDN(subjectDN);

            // Valid For
            var notBefore = DateTime.UtcNow.Date;
            // A certificate made on day D at any hour runs from 00:00 UTC on D until 00:00 UTC on
            // D+60.
            var notAfter = notBefore.AddDays(srvCertLifetimeDays);

            Info("notBefore : " + notBefore);
            Info("notAfter : " + notAfter);

            certificateGenerator.SetNotBefore(notBefore);
            certificateGenerator.SetNotAfter(notAfter);

            // Subject Public Key
            var subjectKeyPair = GenerateRSAKeyPair(random);

            certificateGenerator.SetPublicKey(subjectKeyPair.Public);

            // Generating the Certificate
            var certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerPrivKey, random));

            // corresponding private key
            PrivateKeyInfo info = PrivateKeyInfoFactory.CreatePrivateKeyInfo(subjectKeyPair.Private);

            // merge into X509Certificate2
            var seq = (Asn1Sequence)Asn1Object.FromByteArray(info.ParsePrivateKey().GetDerEncoded());
            Debug.Assert(seq.Count == 9);
            var rsa = new RSAParameters {
                Modulus = ((DerInteger)seq[1]).Value.ToByteArrayUnsigned(),
                Exponent = ((DerInteger)seq[2]).Value.ToByteArrayUnsigned(),
                D = ((DerInteger)seq[3]).Value.ToByteArrayUnsigned(),
                P = ((DerInteger)seq[4]).Value.ToByteArrayUnsigned(),
                Q = ((DerInteger)seq[5]).Value.ToByteArrayUnsigned(),
                DP = ((DerInteger)seq[6]).Value.ToByteArrayUnsigned(),
                DQ = ((DerInteger)seq[7]).Value.ToByteArrayUnsigned(),
                InverseQ = ((DerInteger)seq[8]).Value.ToByteArrayUnsigned()
            };
            var x509 = new X509Certificate2(certificate.GetEncoded());
            Debug.Assert(!x509.HasPrivateKey);
            using ( var prov = new RSACryptoServiceProvider() ) {
                prov.ImportParameters(rsa);
                // The attached private key is the server's own new key, not the issuer's.
                x509 = x509.CopyWithPrivateKey(prov);
            }

            return x509;
        }

        private static void StartRenewalTimer(string rootSubjectName, string rootFilename, string rootPassphraseFilename, string srvCertSubjectName, string srvCertFilename, string srvCertPassphraseFilename, ushort restPortNumber, ushort signalRPortNumber) 
        {
            // 24 hours × 3600 × 1000 = 86,400,000 ms, which fits in an int. Any existing timer is
            // stopped first, so a renewal does not leave two timers checking the same certificate.
            renewalTimer?.Stop();
            renewalTimer = new TLSCertRenewTimer(srvCertRenewBeforeExpireDays, rootSubjectName, rootFilename, rootPassphraseFilename, srvCertSubjectName, srvCertFilename, srvCertPassphraseFilename, restPortNumber, signalRPortNumber, srvCertRenewTimerIntervalHours * 3600 * 1000);
            renewalTimer.Start();
        }

        internal static void StopRenewalTimer()
        {
            // No timer runs when the certificate was not made by the private root CA.
            renewalTimer?.Stop();
        }
    }
}
