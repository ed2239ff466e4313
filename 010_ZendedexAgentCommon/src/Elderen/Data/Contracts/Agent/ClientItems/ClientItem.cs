using System;
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>
    /// One client item as the server sends it: ids, the contract XML and its hash.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ClientItem
    {
        public ClientItem()
        {
        }

        /// <summary>
        /// The order is the one the client item store reads its rows back in; clientClassId is the
        /// stored contract type id.
        /// </summary>
        public ClientItem(Guid itemId, Guid typeId, Guid subTypeId, Guid clientClassId, string xml, string hash)
        {
            ItemId = itemId;
            TypeId = typeId;
            SubTypeId = subTypeId;
            ClientClassId = clientClassId;
            Xml = xml;
            Hash = hash;
        }

        [DataMember]
        public Guid ItemId { get; set; }

        /// <summary>The kind of contract the XML holds.</summary>
        [DataMember]
        public Guid ClientClassId { get; set; }

        /// <summary>The item type (e.g. ClientItemTypes.AgentPolicyId).</summary>
        [DataMember]
        public Guid TypeId { get; set; }

        [DataMember]
        public Guid SubTypeId { get; set; }

        /// <summary>The contract, DataContract XML, usually signed.</summary>
        [DataMember]
        public string Xml { get; set; }

        [DataMember]
        public string Hash { get; set; }

        /// <summary>Signatures over Xml kept outside it; null when there are none.</summary>
        [DataMember]
        public string[] DetachedSignatures { get; set; }

        /// <summary>
        /// Xml deserialized into the contract type whose data contract root element it is (any
        /// loaded [DataContract] class implementing IClientItemContract). Null when Xml is empty.
        /// Throws SerializationException when no loaded type matches or the XML does not fit it.
        /// </summary>
        [IgnoreDataMember]
        public IClientItemContract InnerContract
        {
            get
            {
                string xml = Xml;
                if (string.IsNullOrWhiteSpace(xml))
                    return null;

                Tuple<string, IClientItemContract> cached = _innerContract;
                if (cached != null && ReferenceEquals(cached.Item1, xml))
                    return cached.Item2;

                IClientItemContract contract = ClientItemContractTypes.Deserialize(xml);
                _innerContract = Tuple.Create(xml, contract);
                return contract;
            }
        }

        // Not a data member, and never set by the serializer: the contract of the Xml it was read from.
        private Tuple<string, IClientItemContract> _innerContract;
    }
}
