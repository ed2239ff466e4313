/*
 * Exception types thrown by the import handler. They carry the directory DNS name and, for
 * credential lookup failures, the credential id, so callers can tell a missing credential apart by
 * its type.
 */
using System;

namespace Zendedex.Agent.DirectoryServices.Automation
{
    [Serializable]
    public class ImportDirectoryHandlerException : Exception
    {
        /// <summary>
        /// Set by the handler through an object initializer on each throw.
        /// </summary>
        public string DnsName { get; set; }

        public ImportDirectoryHandlerException() { }
        public ImportDirectoryHandlerException(string message) : base(message) { }
        public ImportDirectoryHandlerException(string message, Exception inner) : base(message, inner) { }
        protected ImportDirectoryHandlerException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class ImportDirectoryHandlerCredentialException : ImportDirectoryHandlerException
    {
        /// <summary>
        /// Credential id from the directory configuration for which no credential was returned.
        /// </summary>
        public Guid CredentialId { get; set; }

        public ImportDirectoryHandlerCredentialException() { }
        public ImportDirectoryHandlerCredentialException(string message) : base(message) { }
        public ImportDirectoryHandlerCredentialException(string message, Exception inner) : base(message, inner) { }
        protected ImportDirectoryHandlerCredentialException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
