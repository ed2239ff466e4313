using System;
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>
    /// An item id and the hash of its current XML, for telling whether the stored copy is stale.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ClientItemDigest
    {
        [DataMember]
        public Guid ItemId { get; set; }

        [DataMember]
        public string Hash { get; set; }
    }
}
