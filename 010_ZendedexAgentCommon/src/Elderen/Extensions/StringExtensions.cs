/*
 * Copies a string character by character into a read-only SecureString; a null string throws when
 * it is enumerated.
 */
using System.Security;

namespace Elderen.Extensions
{
    public static class StringExtensions
    {
        public static SecureString ToSecureString(this string value)
        {
            var result = new SecureString();
            foreach (var c in value)
                result.AppendChar(c);
            result.MakeReadOnly();
            return result;
        }
    }
}
