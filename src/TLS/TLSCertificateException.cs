using System;

namespace NoahServerService.TLS
{
    /// <summary>
    /// A certificate could not be made, read, installed or bound.
    /// </summary>
    public class TLSCertificateException : Exception
    {
        public TLSCertificateException(string message) : base(message)
        {
        }
    }
}
