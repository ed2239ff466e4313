using System;
using System.Runtime.Serialization;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="InvalidDirectorySearchException" /> 
    /// </summary>
    [Serializable]
    public class InvalidDirectorySearchException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDirectorySearchException"/> class.
        /// </summary>
        public InvalidDirectorySearchException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDirectorySearchException"/> class.
        /// </summary>
        /// <param name="message">The message<see cref="string"/></param>
        public InvalidDirectorySearchException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDirectorySearchException"/> class.
        /// </summary>
        /// <param name="message">The message<see cref="string"/></param>
        /// <param name="inner">The inner<see cref="Exception"/></param>
        public InvalidDirectorySearchException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDirectorySearchException"/> class.
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        protected InvalidDirectorySearchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
