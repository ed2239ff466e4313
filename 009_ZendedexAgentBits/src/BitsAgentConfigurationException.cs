/*
 * Exception that BitsAgent's configuration helpers throw for a missing item or an invalid URL.
 */
using System;

namespace Zendedex.Agent.Bits
{
    public class BitsAgentConfigurationException : Exception
    {
        public BitsAgentConfigurationException(string message) : base(message)
        {
        }
    }
}
