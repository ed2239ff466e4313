using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Data.Contracts.Agent.Configuration.Mac
{
    /// <summary>
    /// The Mac agent's configuration policy: algorithm choices, local settings sections and the
    /// credentials of the agent's service account.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class MacAgentConfigurationContract : BaseClientItemContract
    {
        /// <summary>Null keeps the agent's current algorithms.</summary>
        [DataMember]
        public MacAgentHashConfiguration HashConfiguration { get; set; }

        /// <summary>Each section's values go into the local configuration of that name.</summary>
        [DataMember]
        public List<MacAgentConfigurationSection> Sections { get; set; }

        [DataMember]
        public List<Guid> AgentCredentialIds { get; set; }
    }
}
