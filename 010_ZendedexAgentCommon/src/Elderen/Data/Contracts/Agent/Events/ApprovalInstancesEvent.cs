using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.Approval;

namespace Elderen.Data.Contracts.Agent.Events
{
    /// <summary>
    /// Approvals granted on the agent (e.g. an offline approval verified by its code).
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ApprovalInstancesEvent : BaseEvent
    {
        [DataMember]
        public List<ApprovalRequest> Instances { get; set; } = new List<ApprovalRequest>();
    }
}
