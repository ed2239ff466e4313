/*
 * Collects every concrete class assignable to IAgent from the types AgentEnvironment enumerates,
 * building a fresh list on each read of the property.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Agent
{
    [Export(typeof(IInstalledAgents))]
    public sealed class InstalledAgents : IInstalledAgents
    {
        public IReadOnlyList<Type> InstalledAgentTypes
        {
            get
            {
                var agentTypes = new List<Type>();
                AgentEnvironment.ForEachInstalledType(true, type =>
                    {
                        // Interfaces and abstract classes that implement IAgent are skipped, so
                        // only concrete agent classes end up in the list.
                        if (typeof(IAgent).GetTypeInfo().IsAssignableFrom(type) && type.GetTypeInfo().IsClass && !type.GetTypeInfo().IsAbstract)
                            agentTypes.Add(type);
                    });
                return agentTypes;
            }
        }
    }
}
