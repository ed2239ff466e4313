using System;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.Common.Agents
{
    /// <summary>A policy that applies to this agent, with its client item.</summary>
    public sealed class ApplicablePolicy
    {
        public Guid PolicyId { get; set; }

        public ClientItem ClientItem { get; set; }
    }
}
