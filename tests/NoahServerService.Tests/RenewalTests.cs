/*
 * Runs the certificate renewal check by hand against a live ServerHost. Each test moves the
 * recorded server certificate expiry, then calls the renewal timer's handler through reflection
 * instead of waiting for the timer to fire. After each tick the bound certificate hash and the JWT
 * server public key are compared with their values from before the tick, so a renewal has to
 * change both together.
 */
using System;
using System.Reflection;
using NoahServerRESTApi;
using NoahServerService.TLS;
using Xunit;

namespace NoahServerService.Tests
{
    public class RenewalTests : MachineTest
    {
        private readonly ServerHost host;

        public RenewalTests()
        {
            host = new ServerHost(IntPtr.Zero);
        }

        public override void Dispose()
        {
            host.Dispose();
            base.Dispose();
        }

        private static void Tick()
        {
            // Reads the private static renewalTimer field of TLSCertificate and calls its Elapsed
            // handler with a null sender and null arguments, so the handler must not use either.
            var timer = (TLSCertRenewTimer)typeof(TLSCertificate).GetField("renewalTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            timer.RenewalTimer_Elapsed(null, null);
        }

        /// <summary>
        /// Ticks with the expiry moved to <paramref name="expiry"/>; whether the server certificate was renewed.
        /// </summary>
        private bool RenewedAfterTick(DateTime? expiry)
        {
            string thumbprint = BoundHash(), jwtKey = GRestServerJWTHelper.JWTServerPubKey;
            TLSCertificate.SrvCertNotAfterDateUTC = expiry;
            Tick();
            Assert.True(IsListening(Port));
            // Either both the bound certificate and the JWT key change or neither does, and the
            // port must be listening in both cases.
            Assert.Equal(thumbprint != BoundHash(), jwtKey != GRestServerJWTHelper.JWTServerPubKey);
            return thumbprint != BoundHash();
        }

        [Fact]
        public void FewerThan20DaysLeftRenewsRebindsAndRestartsOnceThenTheNextTickDoesNothing()
        {
            // With 21 days left no renewal happens and with 19 days one does. The new expiry is 60
            // days from today's UTC date, so the third tick finds it well outside the window and
            // changes nothing.
            Assert.False(RenewedAfterTick(DateTime.UtcNow.AddDays(21)));
            Assert.True(RenewedAfterTick(DateTime.UtcNow.AddDays(19)));
            Assert.Equal(DateTime.UtcNow.Date.AddDays(60), TLSCertificate.SrvCertNotAfterDateUTC);
            Assert.False(RenewedAfterTick(TLSCertificate.SrvCertNotAfterDateUTC));
        }

        [Fact]
        public void ExpiredCertificateIsRenewedAfterTenMinutesOfUptime()
        {
            // TickCount is milliseconds since boot; the uint cast keeps it positive after it
            // passes int.MaxValue. 600000 ms is ten minutes, so renewal is expected only once
            // uptime has reached that.
            Assert.Equal((uint)Environment.TickCount >= 600000, RenewedAfterTick(DateTime.UtcNow.AddDays(-1)));
        }

        [Fact]
        public void LastDayRestartsTheServiceThenRenews()
        {
            // Two hours left is the last day: renewal must still happen, and the event log must
            // hold a ServiceController stop error.
            Assert.True(RenewedAfterTick(DateTime.UtcNow.AddHours(2)));
            Assert.Contains("ServiceController Stop Error", EventLogText());
        }

        [Fact]
        public void TickWithoutACertificateDateDoesNothing()
        {
            Assert.False(RenewedAfterTick(null));
        }
    }
}
