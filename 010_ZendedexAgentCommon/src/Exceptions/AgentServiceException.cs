using System;

namespace Zendedex.Agent.Common.Exceptions
{
    /// <summary>A call to the agent service's local web API failed.</summary>
    public class AgentServiceException : Exception
    {
        public AgentServiceException(string message) : base(message) { }

        public AgentServiceException(AgentResponse response) : base($"{response.Code}: {response.Message}") { }
    }
}
