using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.ResourceDiscovery
{
    /// <summary>
    /// One resource discoverer the server asks the agent to run, with the resources it looks for.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class DiscoverableResources
    {
        [DataMember]
        public Guid ResourceDiscoveryId { get; set; }

        [DataMember]
        public Guid AgentResourceDiscoveryId { get; set; }

        [DataMember]
        public List<DiscoverableResource> Resources { get; set; }
    }

    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class DiscoverableResource
    {
        /// <summary>One XML element describing what to discover.</summary>
        [DataMember]
        public string DiscoveryXml { get; set; }
    }
}
