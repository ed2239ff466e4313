using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.Agents;

namespace Elderen.Agent
{
    public delegate void ApplicablePoliciesChangedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// The agent's controller as an agent that runs by policy sees it: the agent id and the
    /// policies that apply, each with its contract read on demand.
    /// </summary>
    public interface IAgentController
    {
        Guid AgentId { get; }

        IImmutableList<(ApplicablePolicy policy, Func<IClientItemContract> getClientItemContract)> ApplicablePolicies { get; }

        IEnumerable<T> GetApplicablePoliciesOfType<T>() where T : IClientItemContract;

        event ApplicablePoliciesChangedEventHandler ApplicablePoliciesChanged;
    }
}
