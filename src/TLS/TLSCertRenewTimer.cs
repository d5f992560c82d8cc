/*
 * Runs a repeating timer that watches the server certificate's expiry, held in
 * TLSCertificate.SrvCertNotAfterDateUTC, and renews the certificate when that date is near or has
 * passed. Renewal stops the running servers, regenerates the server certificate under the same
 * root and binds it. It then re-reads the expiry from the new file, restarts the servers and
 * resets the JWT server public key, in that order. The timer starts itself from the constructor
 * and keeps every path and port that each tick passes back into TLSCertificate. Exceptions from a
 * tick are logged, not rethrown.
 */
using System;
using Common.Log;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using SystemEvent;
using SystemEvent.Events;
using Common.Sys;
using CommonUtil;

namespace NoahServerService.TLS
{
    partial class TLSCertRenewTimer : System.Timers.Timer
    {
        // 인증서 유지기간을 갱신하기 위해 인증서 만료일 몇일 전부터 인증서를 갱신할지?
        private int srvCertRenewBeforeExpireDays;
        /// <summary>
        /// The six name and path fields are passed unchanged to TLSCertificate.CheckOrCreateCerts
        /// on renewal; the srv ones are also used to re-read the expiry.
        /// </summary>
        private string rootSubjectName;
        private string rootFilename;
        private string rootPassphraseFilename;
        private string srvSubjectName;
        private string srvCertFilename;
        private string srvCertPassphraseFilename;

        /// <summary>
        /// These ports are rebound through TLSCertificate.BindCertificate after each renewal.
        /// </summary>
        private ushort restPortNumber;
        private ushort signalRPortNumber;

        private int intervalMs;

        public TLSCertRenewTimer ( int srvCertRenewBeforeExpireDays, string rootSubjectName, string rootFilename, string rootPassphraseFilename, string srvSubjectName, string srvCertFilename, string srvCertPassphraseFilename, ushort restPortNumber, ushort signalRPortNumber, int intervalMs ) :
            base(intervalMs)
        {
            this.srvCertRenewBeforeExpireDays = srvCertRenewBeforeExpireDays;
            this.rootSubjectName = rootSubjectName;
            this.rootFilename = rootFilename;
            this.rootPassphraseFilename = rootPassphraseFilename;
            this.srvSubjectName = srvSubjectName;
            this.srvCertFilename = srvCertFilename;
            this.srvCertPassphraseFilename = srvCertPassphraseFilename;
            this.restPortNumber = restPortNumber;
            this.signalRPortNumber = signalRPortNumber;
            this.intervalMs = intervalMs;

            // The handler is attached before Enabled is set, so no tick can fire without it.
            // System.Timers.Timer repeats by default, so the handler runs every intervalMs.
            Elapsed += new System.Timers.ElapsedEventHandler(RenewalTimer_Elapsed);
            Enabled = true;
        }

        internal void RenewalTimer_Elapsed ( object sender, System.Timers.ElapsedEventArgs e )
        {
            try
            {
                // 인증서 만료일이 지났는지 확인
                if (TLSCertificate.SrvCertNotAfterDateUTC != null)
                {
                    // The difference is a nullable TimeSpan; the null check above ensures it has a
                    // value for the cast.
                    double msTillExpire = ((TimeSpan)(TLSCertificate.SrvCertNotAfterDateUTC - DateTime.UtcNow)).TotalMilliseconds;

                    // 남은 만료일이 몇일인지 확인
                    int daysTillExpire = (int)Math.Round(msTillExpire / 1000.0 / 3600 / 24);

                    // 만료정보를 얻을때마다 갱신해준다.
                    GetNotAfterDateOfCurrent();

                    // daysTillExpire comes from the expiry as it was before the reload above,
                    // rounded to the nearest day. An expiry up to half a day in the past rounds to
                    // 0, not below zero; 0.6 days past gives -1.
                    if ( daysTillExpire < 0 )
                    {
                        // TickCount is the number of milliseconds since boot, read unsigned so that
                        // it does not turn negative after about 25 days. For the first 600,000 ms
                        // (10 minutes) renewal of an expired certificate is skipped until a later tick.
                        if ( (uint)Environment.TickCount < 600000 )
                        {
                            return;
                        }
                        else
                        {
                            // Stop currently running server.
                            var status = BothServers.Status();
                            if ( status.Started )
                            {
                                status.Stop();
                            }

                            // Start newly applied certificate and server. The server file holds the
                            // expired certificate, so a new one is forced.
                            TLSCertificate.CheckOrCreateCerts(
                                this.rootSubjectName, this.rootFilename, this.rootPassphraseFilename,
                                this.srvSubjectName, this.srvCertFilename, this.srvCertPassphraseFilename,
                                true);

                            TLSCertificate.BindCertificate(this.restPortNumber, this.signalRPortNumber);
                            
                            // Reload certificate remains of new expiration date.
                            GetNotAfterDateOfCurrent();

                            status.Restart();
                            NoahServerRESTApi.GRestServerJWTHelper.ResetJWTServerPubKey();
                            return;
                        }
                    }
                    else if ( daysTillExpire == 0 )
                    {
                        // On the rounded day of expiry the service is stopped and started again
                        // through EventSystem. Control then falls through to the renewal check
                        // below, which also fires because 0 is below any positive window.
                        var sysEvent = new EventSystem();
                        sysEvent.StopService();
                        sysEvent.StartService(5);
                    }

                    // Renews when fewer days than srvCertRenewBeforeExpireDays remain. With 20,
                    // 19.6 days left rounds to 20 and is skipped, while 19.4 rounds to 19 and
                    // renews. With the 60-day lifetime and daily ticks set in TLSCertificate, this
                    // happens about 40 days after issuance.
                    if ( daysTillExpire < srvCertRenewBeforeExpireDays )
                    {
                        // 만료 N일 전에 갱신을 해준다.

                        // Stop currently running server.
                        var status = BothServers.Status();
                        if ( status.Started )
                        {
                            status.Stop();
                        }

                        // Start newly applied certificate and server.
                        TLSCertificate.CheckOrCreateCerts(
                            this.rootSubjectName, this.rootFilename, this.rootPassphraseFilename,
                            this.srvSubjectName, this.srvCertFilename, this.srvCertPassphraseFilename,
                            true);

                        TLSCertificate.BindCertificate(this.restPortNumber, this.signalRPortNumber);

                        // Reload certificate remains of new expiration date.
                        GetNotAfterDateOfCurrent();

                        status.Restart();
                        NoahServerRESTApi.GRestServerJWTHelper.ResetJWTServerPubKey();
                    }
                }
            }
            catch ( Exception ex )
            {
                // Both branches log the exception; the first also logs the local time, the UTC
                // time and the stored expiry.
                if ( TLSCertificate.SrvCertNotAfterDateUTC != null )
                {
                    Error("Timer_Elapsed: ex: ");
                    Error(ex);
                    Err($"RenewalTimer_Elapsed: DateTime.Now: {DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff")}");
                    Err($"RenewalTimer_Elapsed: DateTime.UtcNow: {DateTime.UtcNow.ToString("yy-MM-dd HH:mm:ss.fff")}");
                    Err($"RenewalTimer_Elapsed: SrvCertNotAfterDateUTC: {TLSCertificate.SrvCertNotAfterDateUTC}");
                }
                else
                {
                    Error("Timer_Elapsed: ex: ");
                    Error(ex);
                    Err($"RenewalTimer_Elapsed: SrvCertNotAfterDateUTC IS NULL!");
                }
            }
        }

        private void GetNotAfterDateOfCurrent()
        {
            // Decrypt yields the path that ReadCertificate opens. The certificate's expiry is
            // stored in UTC in the shared property that the next tick compares against.
            var serverCert = TLSCertificate.ReadCertificate(srvSubjectName, srvCertFilename.Decrypt(srvCertPassphraseFilename), srvCertPassphraseFilename, false);
            TLSCertificate.SrvCertNotAfterDateUTC = serverCert.NotAfter.ToUniversalTime();
        }
    }
}
