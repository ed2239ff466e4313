/*
 * Serializable set of algorithm ids, all Guids: the signature algorithms client items may carry,
 * the one that signs events, and the hash algorithms for inventory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent;

namespace Zendedex.Data.Contracts.Agent.Configuration.Mac
{
    /// <summary>
    /// Which signature and hash algorithms the agent accepts and uses.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class MacAgentHashConfiguration
    {
        [DataMember]
        public List<Guid> AllowedClientItemSignatureAlgorithmIds { get; set; }

        /// <summary>
        /// A nullable Guid, so unlike a plain Guid it can be left unset.
        /// </summary>
        [DataMember]
        public Guid? EventSignatureAlgorithmId { get; set; }

        [DataMember]
        public List<Guid> InventoryHashAlgorithmIds { get; set; }
    }
}
