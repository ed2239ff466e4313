/*
 * Exceptions that BitsFileUploader throws when a server response lacks an expected BITS header or
 * carries a different value. Its catch turns these into a cancelled session.
 */
using System;

namespace Zendedex.Agent.Bits
{
    public class MissingExpectedHeaderException: Exception
    {
        public MissingExpectedHeaderException()
        {
        }

        public MissingExpectedHeaderException(string message) : base(message)
        {
        }
    }

    public class BadHeaderValueException : Exception
    {
        public BadHeaderValueException()
        {
        }

        public BadHeaderValueException(string message) : base(message)
        {
        }
    }
}
