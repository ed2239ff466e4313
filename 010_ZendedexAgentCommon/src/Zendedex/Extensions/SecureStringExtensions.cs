/*
 * Converts a SecureString to an ordinary string by copying it into an unmanaged BSTR and reading
 * that back. The BSTR is zeroed and freed in finally even if reading throws. Null input throws
 * ArgumentNullException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Zendedex.Extensions
{
    public static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString ss)
        {
            if (ss == null)
            {
                throw new ArgumentNullException(nameof(ss));
            }

            string returnValue;
            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToBSTR(ss);
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }

            return returnValue;
        }
    }
}
