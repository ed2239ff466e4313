// Stand-in for System.DirectoryServices (see LdifDirectory.cs).
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>An LDAP error as ADSI reports it: <see cref="ExtendedError"/> is the directory's own code (8333: no such object).</summary>
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int errorCode, int extendedError)
            : base(message, errorCode)
        {
            ExtendedError = extendedError;
        }

        public int ExtendedError { get; }
    }
}
