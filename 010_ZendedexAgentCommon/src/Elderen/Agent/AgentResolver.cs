using Unity;
using Zendedex.Agent.Common.Runtime;

namespace Elderen.Agent
{
    /// <summary>
    /// Resolves what a command needs from the agent's container. In a process the agent service
    /// did not start (a PowerShell session), the first use initializes the agent environment from
    /// the installed assemblies, so the command works on the agent's own settings and state.
    /// </summary>
    public sealed class AgentResolver
    {
        private static readonly object _lock = new object();

        private AgentResolver()
        {
        }

        public static AgentResolver Current
        {
            get
            {
                lock (_lock)
                {
                    if (!ServiceLocation.DefaultUnityContainer.IsRegistered<IAgentEnvironment>())
                        AgentEnvironment.Initialize(false, "directory-import");
                }
                return _current;
            }
        }

        public T Resolve<T>() => ServiceLocation.Resolve<T>();

        private static readonly AgentResolver _current = new AgentResolver();
    }
}
