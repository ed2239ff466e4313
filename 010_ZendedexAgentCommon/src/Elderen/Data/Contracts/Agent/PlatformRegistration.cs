using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent
{
    /// <summary>
    /// The server's answer to a registration.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class PlatformRegistration
    {
        /// <summary>The platform id the server gives this agent.</summary>
        [DataMember]
        public Guid InstanceId { get; set; }

        /// <summary>True when the agent was already registered before this call.</summary>
        [DataMember]
        public bool WasRegistered { get; set; }

        [DataMember]
        public List<ClientItemDigest> ApplicablePolicies { get; set; }

        /// <summary>Base64 DER server certificates.</summary>
        [DataMember]
        public List<string> ServerCertificates { get; set; }

        [DataMember]
        public string SharedSecretBase64 { get; set; }
    }
}
