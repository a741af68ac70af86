/*
 * Extension helpers that parse strings and XML text into numbers with the invariant culture, cut
 * text at a NUL and resolve a relative path against a Uri.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Calrira.Utilities
{
    public static class StringExtensions
    {
        /// <summary>Cuts the string at its first NUL character.</summary>
        public static string TrimNull(this string text)
        {
            // For "ab\0cd" end is 2 and the result is "ab"; without a NUL the same string comes
            // back.
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// Parse failure gives null rather than an exception.
        /// </summary>
        public static int? TryParseInt(this string text, NumberStyles styles, IFormatProvider provider) =>
            int.TryParse(text, styles, provider, out int value) ? value : (int?)null;

        public static double? TryParseDouble(this string text) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : (double?)null;

        /// <summary>Parses an XML number written as a float (exponent allowed) into a decimal.</summary>
        public static decimal ParseFloatLikeDecimal(this XElement element) => ParseFloatLikeDecimal(element.Value);

        public static decimal ParseFloatLikeDecimal(this XAttribute attribute) => ParseFloatLikeDecimal(attribute.Value);

        /// <summary>
        /// A missing element gives null, but a present element with empty text still throws.
        /// </summary>
        public static decimal? ParseNullableFloatLikeDecimal(this XElement element) =>
            element == null ? (decimal?)null : ParseFloatLikeDecimal(element.Value);

        /// <summary>
        /// Trim drops whitespace around the XML text, and Float style allows an exponent, so
        /// "1.5E2" gives 150; bad text throws FormatException.
        /// </summary>
        private static decimal ParseFloatLikeDecimal(string text) =>
            decimal.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Standard Uri resolution applies, so with a base path ending /a/b a relative "c" resolves
        /// to /a/c.
        /// </summary>
        public static Uri AppendPath(this Uri baseUrl, string relativePath) => new Uri(baseUrl, relativePath);
    }
}
