using System.Security.Cryptography;
using NoahServerService.TLS;

namespace NoahServerRESTApi
{
    /// <summary>
    /// The public key that the REST server's JSON web tokens are checked with: the key of the
    /// server certificate in use.
    /// </summary>
    public static class GRestServerJWTHelper
    {
        private static string jwtServerPubKey;

        /// <summary>
        /// The public key, as RSA key XML, of <see cref="TLSCertificate.CurrentCertPrivateKeyXML"/>.
        /// </summary>
        public static string JWTServerPubKey
        {
            get
            {
                if (jwtServerPubKey == null)
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(TLSCertificate.CurrentCertPrivateKeyXML);
                        jwtServerPubKey = rsa.ToXmlString(false);
                    }
                }
                return jwtServerPubKey;
            }
        }

        /// <summary>
        /// Forgets the key, so that the next use takes the key of the certificate then in use.
        /// </summary>
        public static void ResetJWTServerPubKey()
        {
            jwtServerPubKey = null;
        }
    }
}
