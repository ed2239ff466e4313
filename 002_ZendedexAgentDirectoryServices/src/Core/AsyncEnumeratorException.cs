/*
 * Exception that the async enumerator throws from Current when the inner enumeration failed,
 * keeping the original error as InnerException, with standard and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Zendedex.Agent.DirectoryServices.Core
{
    [Serializable]
    public class AsyncEnumeratorException : Exception
    {
        public AsyncEnumeratorException()
        {
        }

        public AsyncEnumeratorException(string message) : base(message)
        {
        }

        public AsyncEnumeratorException(string message, Exception inner) : base(message, inner)
        {
        }

        protected AsyncEnumeratorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
