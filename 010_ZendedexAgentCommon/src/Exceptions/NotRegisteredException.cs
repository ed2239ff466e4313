using System;

namespace Zendedex.Agent.Common.Exceptions
{
    /// <summary>
    /// Thrown when an operation needs the agent to be registered with the management server (a
    /// server URL and a platform id) and it is not.
    /// </summary>
    public class NotRegisteredException : Exception
    {
        public NotRegisteredException()
            : base("The agent is not registered with a management server.")
        {
        }
    }
}
