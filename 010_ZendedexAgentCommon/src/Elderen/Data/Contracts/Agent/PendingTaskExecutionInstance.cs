using System;
using System.Runtime.Serialization;
using Elderen.Parameters;

namespace Elderen.Data.Contracts.Agent
{
    /// <summary>
    /// A client command the server wants this agent to run now.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class PendingTaskExecutionInstance
    {
        [DataMember]
        public Guid InstanceId { get; set; }

        [DataMember]
        public Guid CommandId { get; set; }

        [DataMember]
        public ParameterValueCollection Input { get; set; }
    }
}
