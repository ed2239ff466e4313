using System;

namespace Elderen.Data.Contracts.Agent.Constants
{
    /// <summary>
    /// Client item type ids (ClientItem.TypeId).
    /// </summary>
    public static class ClientItemTypes
    {
        /// <summary>Policies that apply to the agent as a whole (configuration, schedules).</summary>
        public static readonly Guid AgentPolicyId = new Guid("5d0c2f6e-8a3b-4f7e-9c1d-2b6a4e8f0a11");

        /// <summary>File filters referenced by application control policies.</summary>
        public static readonly Guid FileFilter = new Guid("a3e1b7c4-6d2f-4e8a-b5c9-7f0d1e2a3b44");
    }
}
