using System;

namespace Zendedex.Agent.Common.Exceptions
{
    /// <summary>A local setting that is needed is missing or wrong.</summary>
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message) : base(message) { }
    }
}
