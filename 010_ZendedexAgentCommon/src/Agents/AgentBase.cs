/*
 * Base for agents the controller hosts: its constructor resolves the client-item manager, so that
 * must be registered first. Start and Stop call OnStart and OnStop, which do nothing unless
 * overridden.
 */
using Elderen;
using Zendedex.Agent.Common.ClientItems;

namespace Zendedex.Agent.Common.Agents
{
    /// <summary>An agent hosted by the agent controller, created through its parameterless constructor.</summary>
    public abstract class AgentBase : IAgent
    {
        public abstract string Name { get; }

        protected AgentBase()
        {
            ClientItemManager = ServiceLocation.Resolve<IClientItemManager>();
        }

        public IClientItemManager ClientItemManager { get; }

        public void Start() => OnStart();

        public void Stop() => OnStop();

        protected virtual void OnStart() { }

        protected virtual void OnStop() { }
    }
}
