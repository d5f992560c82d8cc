/*
 * Checks the extension methods that turn captured netsh text into records: ParseUrlReservations
 * gives one entry per "Reserved URL" block and ParseSslEntries one per "IP:port" block, with the
 * title and dashed lines left out. Each test passes a fixed string straight in, so no machine
 * state is read or changed.
 */
using System;
using System.Linq;
using NoahServerService.TLS;
using Xunit;

namespace NoahServerService.Tests
{
    public class NetshParsingTests
    {
        /// <summary>
        /// Two reservation blocks laid out as netsh prints them for "http show urlacl", trailing
        /// spaces included; only the second block has an SDDL line.
        /// </summary>
        private const string Reservations = @"
URL Reservations: 
----------------- 

    Reserved URL            : https://*:8443/ 
        User: NT SERVICE\NoahServerService
            Listen: Yes
            Delegate: No

    Reserved URL            : http://+:80/Temporary_Listen_Addresses/ 
        User: \Everyone
            Listen: No
            Delegate: Yes
            SDDL: D:(A;;GX;;;WD) 

";

        /// <summary>
        /// Two binding blocks; the second has no Certificate Store Name line, so a block must parse
        /// without every field present.
        /// </summary>
        private const string Bindings = @"
SSL Certificate bindings:
-------------------------

    IP:port                      : 0.0.0.0:8443 
    Certificate Hash             : 7056f1de7db5d1ec3624120167d7b27c40d71d40
    Application ID               : {6bc26ab7-82b5-41ff-9766-ea81e4859e57}
    Certificate Store Name       : MY

    IP:port                      : 127.0.0.1:9443 
    Certificate Hash             : 0123456789abcdef0123456789abcdef01234567
    Application ID               : {00000000-0000-0000-0000-000000000001}

";

        [Fact]
        public void ReservationBlocksAreParsedAndTheHeaderLeftOut()
        {
            var reservations = Reservations.ParseUrlReservations().ToArray();

            // The sample has trailing spaces after each URL, so these exact strings only match if
            // the parser trims them.
            Assert.Equal(new[] { "https://*:8443/", "http://+:80/Temporary_Listen_Addresses/" }, reservations.Select(r => r.Url));
            // EndsWith rather than Equal allows any prefix the parser keeps before the account
            // name.
            Assert.EndsWith(@"NT SERVICE\NoahServerService", reservations[0].User);
            Assert.EndsWith(@"\Everyone", reservations[1].User);
            Assert.True(reservations[0].Listen && !reservations[0].Delegate);
            Assert.True(!reservations[1].Listen && reservations[1].Delegate);
        }

        [Fact]
        public void BindingBlocksAreParsedAndTheHeaderLeftOut()
        {
            var entries = Bindings.ParseSslEntries().ToArray();

            Assert.Equal(2, entries.Length);
            Assert.EndsWith(":8443", entries[0].IpPort);
            Assert.EndsWith("127.0.0.1:9443", entries[1].IpPort);
            Assert.Equal("7056f1de7db5d1ec3624120167d7b27c40d71d40", entries[0].CertificateHash);
            // The braced GUID text from the sample must come back as a Guid value.
            Assert.Equal(new Guid("00000000-0000-0000-0000-000000000001"), entries[1].ApplicationId);
        }

        [Fact]
        public void EmptyOutputHasNoBlocks()
        {
            // Empty text and text made only of line breaks must both give no blocks.
            Assert.Empty("".ParseUrlReservations());
            Assert.Empty("\r\n\r\n".ParseSslEntries());
        }
    }
}
