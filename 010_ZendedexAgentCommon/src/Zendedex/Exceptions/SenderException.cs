using System;
using System.Runtime.Serialization;

namespace Zendedex.Exceptions
{
    /// <summary>
    /// The request was at fault (bad input, object not found): retrying the same request will not help.
    /// </summary>
    [Serializable]
    public class SenderException : Exception
    {
        public SenderException() { }
        public SenderException(string message) : base(message) { }
        public SenderException(string message, Exception inner) : base(message, inner) { }
        protected SenderException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
