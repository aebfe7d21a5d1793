using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;

namespace Brimeto.Connect.Client.Common.Http
{
    internal static class HttpHeaderExtensions
    {
        /// <summary>
        /// The characters, beside ASCII letters and digits, that an HTTP token may hold.
        /// </summary>
        private const string TokenSymbols = "!#$%&'*+-.^_`|~";

        /// <summary>
        /// Creates a User-Agent product entry, replacing each character a product token can't hold with '_'.
        /// </summary>
        public static ProductInfoHeaderValue CreateProductInfoHeader(string productName, string version)
        {
            // A null version gives a product entry with a name only.
            return new ProductInfoHeaderValue(ToToken(productName), version == null ? null : ToToken(version));
        }

        /// <summary>
        /// Copies every header of <paramref name="source"/> to <paramref name="target"/>.
        /// </summary>
        public static void CopyTo(this HttpContentHeaders source, HttpContentHeaders target)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in source)
            {
                // Added without validation, so the values are copied as they stand rather than
                // parsed again.
                target.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        private static string ToToken(string value)
        {
            // Non-ASCII letters fail the c < 128 test too: "2.0 beta" gives "2.0_beta" and "é1"
            // gives "_1".
            return new string(value
                .Select(c => c < 128 && (char.IsLetterOrDigit(c) || TokenSymbols.IndexOf(c) >= 0) ? c : '_')
                .ToArray());
        }
    }
}
