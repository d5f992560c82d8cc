using System;

namespace CommonUtil
{
    /// <summary>
    /// A step of setting up the machine for the server failed.
    /// </summary>
    public class InstallationException : Exception
    {
        public InstallationException(string message) : base(message)
        {
        }

        public InstallationException(string message, int exitCode) : base($"{message} (exit code {exitCode})")
        {
            ExitCode = exitCode;
        }

        /// <summary>
        /// The exit code of the command that failed, 0 when no command did.
        /// </summary>
        public int ExitCode { get; }
    }
}
