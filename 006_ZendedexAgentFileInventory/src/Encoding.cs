/*
 * Formats bytes as uppercase hexadecimal, two characters per byte with leading zeros, so { 0x0A,
 * 0xFF } becomes "0AFF"; an empty array gives "".
 */
using System.Text;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        public static class Encoding
        {
            public static string ConvertByteArrayToHexString(byte[] array)
            {
                var builder = new StringBuilder(array.Length * 2);
                foreach (var b in array)
                {
                    builder.AppendFormat("{0:X2}", b);
                }

                return builder.ToString();
            }
        }
    }
}
