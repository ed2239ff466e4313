using System;
using Zendedex.Agent.Common;

namespace Elderen.Agent.Management
{
    public static class CoreManagementAgent
    {
        /// <summary>The id the agent registers with (its <see cref="IAgentState.Id"/>).</summary>
        public static Guid GetAmsAgentId() => ServiceLocation.Resolve<IAgentState>().Id;
    }
}
