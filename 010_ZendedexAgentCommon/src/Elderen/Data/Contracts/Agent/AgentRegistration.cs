using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent
{
    /// <summary>
    /// What the agent tells the server when it registers.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class AgentRegistration
    {
        /// <summary>The agent's own id.</summary>
        [DataMember]
        public Guid ResourceId { get; set; }

        [DataMember]
        public string DnsName { get; set; }

        [DataMember]
        public string DomainOrWorkgroup { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Sid { get; set; }

        /// <summary>Left null when the agent has no install code.</summary>
        [DataMember]
        public string InstallCode { get; set; }

        [DataMember]
        public OSInformation OSInformation { get; set; }

        [DataMember]
        public ObservableCollection<InstalledAgent> InstalledAgents { get; set; }

        /// <summary>
        /// One agent module running in the service.
        /// </summary>
        [DataContract(Name = "InstalledAgent", Namespace = DataContractNamespaces.Agent)]
        public class InstalledAgent
        {
            [DataMember]
            public string AgentName { get; set; }

            [DataMember]
            public string AgentQualifiedName { get; set; }

            [DataMember]
            public string Version { get; set; }
        }
    }
}
