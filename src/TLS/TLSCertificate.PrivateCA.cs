using System;
using System.IO;
using System.Linq;
using System.Security;
using Common.Log;
using CommonUtil;
using Microsoft.Win32;
using NoahServerCore;
using NoahServerLib;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace NoahServerService.TLS
{
    public partial class TLSCertificate : LogSource
    {
        private static ushort restPort;
        private static ushort signalRPort;

        /// <summary>
        /// Makes the ports ready for https: reserves the REST URL for the service account and binds
        /// the certificate that the setting TLSCertificateMode chooses: PublicCA (the certificate
        /// named by PublicCACertFriendlyName in the store), BindPorts (bindings made beforehand,
        /// only checked), else the server certificate of the private root CA.
        /// </summary>
        internal static void ApplyTLSCertificate ( ushort restPortNumber, ushort signalRPortNumber )
        {
            restPort = restPortNumber;
            signalRPort = signalRPortNumber;
            new UrlValidator().EnsurePortIsReserved(restPortNumber);

            switch ( ServerConfig.Get("TLSCertificateMode") ) {
                case "PublicCA":
                    BindPublicCACert(ServerConfig.Get("PublicCACertFriendlyName"), restPortNumber, signalRPortNumber);
                    break;
                case "BindPorts":
                    BindPorts(restPortNumber, signalRPortNumber);
                    break;
                default:
                    BindCertificate(restPortNumber, signalRPortNumber);
                    break;
            }
        }

        /// <summary>
        /// Creates the root CA and the server certificate it signs in the certificate folder (the
        /// setting CertificateFolder) unless they are there, binds the server certificate to the
        /// ports and starts the renewal timer.
        /// </summary>
        private static void PrivateCARootCertificateSignedServerCertificate ( )
        {
            folderPath = ServerConfig.Get("CertificateFolder")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HNPProduction", "Noah_Server", "Certificates");
            privCAConfig = new PrivateCAConfig(
                "Noah Server Root CA", Path.Combine(folderPath, "NoahServerRootCA.pfx"), Path.Combine(folderPath, "NoahServerRootCA.passphrase"),
                Environment.MachineName, Path.Combine(folderPath, "NoahServer.pfx"), Path.Combine(folderPath, "NoahServer.passphrase"));

            Directory.CreateDirectory(folderPath);
            CreatePassphraseFile(privCAConfig.RootPassphraseFilename);
            CreatePassphraseFile(privCAConfig.SrvCertPassphraseFilename);

            CheckOrCreateCerts(
                privCAConfig.RootSubjectName, privCAConfig.RootFilename, privCAConfig.RootPassphraseFilename,
                privCAConfig.SrvCertSubjectName, privCAConfig.SrvCertFilename, privCAConfig.SrvCertPassphraseFilename,
                false);
            BindPrivCACert(
                privCAConfig.RootSubjectName, privCAConfig.RootFilename, privCAConfig.RootPassphraseFilename,
                privCAConfig.SrvCertSubjectName, privCAConfig.SrvCertFilename, privCAConfig.SrvCertPassphraseFilename,
                restPort, signalRPort);

            var serverCert = ReadCertificate(privCAConfig.SrvCertSubjectName, privCAConfig.SrvCertFilename.Decrypt(privCAConfig.SrvCertPassphraseFilename), privCAConfig.SrvCertPassphraseFilename, true);
            CurrentCertPrivateKeyXML = serverCert.PrivateKey.ToXmlString(true);
        }

        /// <summary>
        /// Writes a random passphrase of passphraseLength letters and digits into the file, unless it is there.
        /// </summary>
        private static void CreatePassphraseFile ( string passphraseFilename )
        {
            if ( File.Exists(passphraseFilename) )
                return;

            const string characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var random = new SecureRandom();
            var passphrase = new char[passphraseLength];
            for ( int i = 0 ; i < passphrase.Length ; ++i )
                passphrase[i] = characters[random.Next(characters.Length)];
            File.WriteAllText(passphraseFilename, new string(passphrase));
        }

        /// <summary>
        /// A 2048-bit RSA key pair whose private values each fill their whole length in bytes, since
        /// the certificates take them as they come: RSACryptoServiceProvider.ImportParameters refuses
        /// a D, DP, DQ or InverseQ that starts with a zero byte, and Mono drops such a key from the
        /// certificate. About one pair in thirty is made again.
        /// </summary>
        private static AsymmetricCipherKeyPair GenerateRSAKeyPair ( SecureRandom random )
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            while ( true ) {
                var keyPair = generator.GenerateKeyPair();
                var key = (RsaPrivateCrtKeyParameters)keyPair.Private;
                int length = key.Modulus.ToByteArrayUnsigned().Length;
                if ( key.Exponent.ToByteArrayUnsigned().Length == length
                    && new[] { key.DP, key.DQ, key.QInv }.All(value => value.ToByteArrayUnsigned().Length == length / 2) )
                    return keyPair;
            }
        }

        /// <summary>
        /// The value of the server's registry key named <paramref name="name"/>, or null when it has none.
        /// </summary>
        private static SecureString GetRegKey ( string name )
        {
            using ( var key = Registry.LocalMachine.OpenSubKey(ServerPrefs.RegistryKey) ) {
                return (key?.GetValue(name) as string)?.ToSecureString();
            }
        }
    }
}
