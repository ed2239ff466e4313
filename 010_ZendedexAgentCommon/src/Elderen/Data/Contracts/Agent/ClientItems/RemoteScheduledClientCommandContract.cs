using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Parameters;
using Elderen.TaskScheduler;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>
    /// A policy that runs the client command ClientCommandId with InputParameterValues whenever
    /// one of its Triggers fires.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class RemoteScheduledClientCommandContract : BaseClientItemContract
    {
        /// <summary>The item id of the client command to run.</summary>
        [DataMember]
        public Guid ClientCommandId { get; set; }

        [DataMember]
        public ParameterValueCollection InputParameterValues { get; set; }

        [DataMember]
        public List<Trigger> Triggers { get; set; }
    }
}
