/*
 * Sends the renewal timer's error logging, of messages and of exceptions alike, to the program's
 * log through LogSource.
 */
using System;
using Common.Log;

namespace NoahServerService.TLS
{
    partial class TLSCertRenewTimer
    {
        private static void Error(string message) => LogSource.Error(message);

        private static void Error(Exception exception) => LogSource.Error(exception);

        private static void Err(string message) => LogSource.Err(message);
    }
}
