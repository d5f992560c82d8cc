using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace NoahServerService.TLS
{
    /// <summary>
    /// NetshExtensions.
    /// </summary>
    public static class NetshExtensions
    {
        /// <summary>
        /// Parses the URL reservations.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <returns>IEnumerable&lt;UrlReservation&gt;.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<UrlReservation> ParseUrlReservations(this string output) =>
            output.ParseBlocks(UrlReservation.Parse).Where(reservation => reservation != null);

        /// <summary>
        /// Parses the blocks.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <param name="parserCallback">The parser callback.</param>
        /// <returns>IEnumerable&lt;T&gt;.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerable<T> ParseBlocks<T>(this string output, Func<string, T> parserCallback)
        {
            using (var reader = new StringReader(output))
            {
                string block;
                while ((block = reader.BuildBlock()) != null)
                {
                    yield return parserCallback(block);
                }
            }
        }

        /// <summary>
        /// Parses the SSL entries.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <returns>IEnumerable&lt;SslEntry&gt;.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<SslEntry> ParseSslEntries(this string output) =>
            output.ParseBlocks(SslEntry.Parse).Where(entry => !string.IsNullOrEmpty(entry.IpPort));

        /// <summary>
        /// Builds the block.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The lines up to the next blank line, or null after the last block.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BuildBlock(this TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null && line.Trim().Length == 0)
            {
            }
            if (line == null)
            {
                return null;
            }

            var block = new StringBuilder();
            do
            {
                block.AppendLine(line);
            }
            while ((line = reader.ReadLine()) != null && line.Trim().Length > 0);
            return block.ToString();
        }
    }
}
