using System;
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.Events
{
    /// <summary>
    /// An event an agent sends to the server, addressed to TargetId.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    [KnownType(typeof(ApprovalInstancesEvent))]
    [KnownType(typeof(XmlEvent))]
    public abstract class BaseEvent
    {
        [DataMember]
        public Guid EventId { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public Guid PlatformId { get; set; }

        /// <summary>The server-side receiver of the event.</summary>
        [DataMember]
        public Guid TargetId { get; set; }
    }
}
