using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.Events
{
    /// <summary>
    /// An event whose content is an XML document built by the sender (inventory, discovery, ...).
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class XmlEvent : BaseEvent
    {
        [DataMember]
        public string EventXml { get; set; }
    }
}
