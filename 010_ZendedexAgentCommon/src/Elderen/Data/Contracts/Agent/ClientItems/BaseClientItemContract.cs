using System;
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>
    /// Base of the client item contracts; its members are written in this namespace, before the
    /// derived contract's own.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public abstract class BaseClientItemContract : IClientItemContract
    {
        [DataMember]
        public Guid ItemId { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
