using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace CommonUtil
{
    /// <summary>
    /// Files kept encrypted for this machine, each with the passphrase of its own passphrase file.
    /// </summary>
    public static class PassphraseExtensions
    {
        /// <summary>
        /// The passphrase of the file: the password of the PKCS#12 content that it protects.
        /// </summary>
        public static SecureString ReadPassphrase(this string passphraseFilename)
        {
            return File.ReadAllText(passphraseFilename).ToSecureString();
        }

        public static SecureString ToSecureString(this string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// The data encrypted for this machine with the passphrase, as text.
        /// </summary>
        public static string Encrypt(this byte[] data, string passphraseFilename)
        {
            return Convert.ToBase64String(ProtectedData.Protect(data, Entropy(passphraseFilename), DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Decrypts the file written from <see cref="Encrypt"/> into the temporary folder and returns
        /// the path of the decrypted copy; the encrypted file stays as it is. Throws
        /// CryptographicException when the passphrase is not the one it was encrypted with.
        /// </summary>
        public static string Decrypt(this string filename, string passphraseFilename)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(filename)), Entropy(passphraseFilename), DataProtectionScope.LocalMachine);
            string decrypted = Path.Combine(Path.GetTempPath(), Path.GetFileName(filename));
            File.WriteAllBytes(decrypted, data);
            return decrypted;
        }

        private static byte[] Entropy(string passphraseFilename)
        {
            return Encoding.UTF8.GetBytes(File.ReadAllText(passphraseFilename));
        }
    }
}
