using Elderen;
using Zendedex.Agent.Common.Agents;

namespace Zendedex.Agent
{
    public sealed partial class AgentController
    {
        /// <summary>The controller started in this process (the agent service); null in any other (e.g. a PowerShell session).</summary>
        public static AgentController Current { get; private set; }

        /// <summary>
        /// The agent's local control. A process the service did not start gets it over the agent's
        /// own settings and state (client-item database, certificates), as the service has them.
        /// </summary>
        public static ILocalControl GetLocalControl() => ServiceLocation.Resolve<ILocalControl>();
    }
}
