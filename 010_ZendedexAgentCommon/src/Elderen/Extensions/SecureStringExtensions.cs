using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Elderen.Extensions
{
    public static class SecureStringExtensions
    {
        /// <summary>The plain text of a secure string.</summary>
        public static string ToUnsecureString(this SecureString value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer, value.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
