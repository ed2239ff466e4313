/*
 * Exception type with a settable ObjectId Guid alongside the message and inner exception, plus the
 * standard constructors. The serialization constructor passes only base Exception data, so
 * ObjectId is not restored after deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    [Serializable]
    public class ResolveDirectoryObjectReferenceException : Exception
    {
        public Guid ObjectId { get; set; }
        public ResolveDirectoryObjectReferenceException()
        {
        }

        public ResolveDirectoryObjectReferenceException(string message) : base(message)
        {
        }

        public ResolveDirectoryObjectReferenceException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ResolveDirectoryObjectReferenceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
