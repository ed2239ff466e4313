using System;

namespace Zendedex.Agent.Common.PropertyLists
{
    /// <summary>
    /// Thrown by <see cref="PropertyList.Open"/> and <see cref="PropertyList.Parse"/> when the data
    /// is not an XML property list (for example a binary plist).
    /// </summary>
    public class InvalidPropertyListFileException : Exception
    {
        public InvalidPropertyListFileException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
