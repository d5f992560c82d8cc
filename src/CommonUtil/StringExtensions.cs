using System;
using System.Linq;

namespace CommonUtil
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text without its blank lines.
        /// </summary>
        public static string RemoveAllEmptyLines(this string text)
        {
            return string.Join(Environment.NewLine, text.SplitLines().Where(line => line.Trim().Length > 0));
        }

        /// <summary>
        /// The lines of the text, whatever its line ends.
        /// </summary>
        public static string[] SplitLines(this string text)
        {
            return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }
    }
}
