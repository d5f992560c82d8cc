using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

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
        public static IEnumerable<UrlReservation> ParseUrlReservations(this string output) => null;

        /// <summary>
        /// Parses the blocks.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <param name="parserCallback">The parser callback.</param>
        /// <returns>IEnumerable&lt;T&gt;.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerable<T> ParseBlocks<T>(this string output, Func<string, T> parserCallback) => null;

        /// <summary>
        /// Parses the SSL entries.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <returns>IEnumerable&lt;SslEntry&gt;.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<SslEntry> ParseSslEntries(this string output) => null;

        /// <summary>
        /// Builds the block.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>System.String.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BuildBlock(this TextReader reader) => null;
    }
}
