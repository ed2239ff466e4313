using System;
using System.Runtime.Serialization;

namespace Zendedex.Exceptions
{
    /// <summary>
    /// The side handling the request failed (e.g. the server could not be reached); the same request may succeed later.
    /// </summary>
    [Serializable]
    public class ReceiverException : Exception
    {
        public ReceiverException() { }
        public ReceiverException(string message) : base(message) { }
        public ReceiverException(string message, Exception inner) : base(message, inner) { }
        protected ReceiverException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
