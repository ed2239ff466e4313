using System;
using System.Collections.Generic;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Agent
{
    public delegate void ApplicablePoliciesChangedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// The agent's controller as an agent that runs by policy sees it: the policies that apply
    /// and when they change.
    /// </summary>
    public interface IAgentController
    {
        IEnumerable<T> GetApplicablePoliciesOfType<T>() where T : IClientItemContract;

        event ApplicablePoliciesChangedEventHandler ApplicablePoliciesChanged;
    }
}
