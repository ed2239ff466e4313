using System;

namespace Elderen.Extensions
{
    public static class HexStringExtensions
    {
        /// <summary>
        /// Bytes of a hex string such as "2C" or a certificate thumbprint; upper or lower case.
        /// Throws <see cref="FormatException"/> for an odd length or a non-hex character.
        /// </summary>
        public static byte[] FromHexString(this string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException(nameof(hex));
            }
            return Convert.FromHexString(hex);
        }

        /// <summary>Upper-case hex of the bytes, e.g. "2C0A".</summary>
        public static string ToHex(this byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }
    }
}
