/*
 * Exception for a failed directory import, with a settable DnsName naming the domain. The
 * serialization constructor passes only base Exception data, so DnsName is not restored after
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    [Serializable]
    public class ImportDirectoryException : Exception
    {
        public string DnsName { get; set; }

        public ImportDirectoryException()
        {
        }

        public ImportDirectoryException(string message) : base(message)
        {
        }

        public ImportDirectoryException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ImportDirectoryException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
