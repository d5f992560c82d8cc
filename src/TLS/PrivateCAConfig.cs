using System.Runtime.CompilerServices;

namespace NoahServerService.TLS
{
    /// <summary>
    /// This holds the subject names and file names for a root certificate and a server certificate,
    /// each with its own passphrase file.
    /// </summary>
    internal class PrivateCAConfig
    {
        /// <summary>
        /// These fields are private and are read only through the internal properties below.
        /// </summary>
        private string rootSubjectName, rootFilename, rootPassphraseFilename;
        private string srvCertSubjectName, srvCertFilename, srvCertPassphraseFilename;
        /// <summary>
        /// Initializes a new instance of the <see cref="PrivateCAConfig"/> class.
        /// </summary>
        /// <param name="rootSubjectName">Name of the root subject.</param>
        /// <param name="rootFilename">Name of the root file.</param>
        /// <param name="rootPassphraseFilename">Name of the root passphrase file.</param>
        /// <param name="srvCertSubjectName">Name of the SRV cert subject.</param>
        /// <param name="srvCertFilename">Name of the SRV cert file.</param>
        /// <param name="srvCertPassphraseFilename">Name of the SRV cert passphrase file.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrivateCAConfig(string rootSubjectName, string rootFilename, string rootPassphraseFilename,
            string srvCertSubjectName, string srvCertFilename, string srvCertPassphraseFilename)
        {
            this.rootSubjectName = rootSubjectName;
            this.rootFilename = rootFilename;
            this.rootPassphraseFilename = rootPassphraseFilename;
            this.srvCertSubjectName = srvCertSubjectName;
            this.srvCertFilename = srvCertFilename;
            this.srvCertPassphraseFilename = srvCertPassphraseFilename;
        }

        /// <summary>
        /// Gets the name of the root subject.
        /// </summary>
        /// <value>The name of the root subject.</value>
        internal string RootSubjectName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => rootSubjectName;
        }

        /// <summary>
        /// Gets the name of the root file.
        /// </summary>
        /// <value>The name of the root file.</value>
        internal string RootFilename
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => rootFilename;
        }

        /// <summary>
        /// Gets the name of the root passphrase file.
        /// </summary>
        /// <value>The name of the root passphrase file.</value>
        internal string RootPassphraseFilename
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => rootPassphraseFilename;
        }


        /// <summary>
        /// Gets the name of the SRV cert subject.
        /// </summary>
        /// <value>The name of the SRV cert subject.</value>
        internal string SrvCertSubjectName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => srvCertSubjectName;
        }

        /// <summary>
        /// Gets the name of the SRV cert file.
        /// </summary>
        /// <value>The name of the SRV cert file.</value>
        internal string SrvCertFilename
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => srvCertFilename;
        }

        /// <summary>
        /// Gets the name of the SRV cert passphrase file.
        /// </summary>
        /// <value>The name of the SRV cert passphrase file.</value>
        internal string SrvCertPassphraseFilename
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => srvCertPassphraseFilename;
        }
    }
}
