/*
 * Read-only list of the agent types that are installed.
 */
using System;
using System.Collections.Generic;

namespace Zendedex.Agent.Common.Agents
{
    public interface IInstalledAgents
    {
        IReadOnlyList<Type> InstalledAgentTypes { get; }
    }
}
